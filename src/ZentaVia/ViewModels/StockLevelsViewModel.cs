/*
 * Turns the current company data into one row per stocked product per location, with summary
 * counts, and shows those rows filtered by status tab, by category and location, and by search,
 * then sorted and paged. LoadItems rebuilds every row and count, and it runs again whenever
 * products or stock adjustments change. FilterItems rebuilds only the visible page, and it runs on
 * each tab, search, sort, page or filter change. The filter modal edits working values, and the
 * table uses them only after ApplyFilters copies them into _appliedFilter. The row actions open
 * the stock adjustment form on another view model.
 */
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Converters;
using ZentaVia.Core.Services;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Stock levels table: a product at one location.</summary>
public class StockLevelDisplayItem
{
    public string ProductId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Sku { get; init; } = "";
    public string CategoryName { get; init; } = "";
    public string LocationName { get; init; } = "";
    public decimal InStockValue { get; init; }
    public decimal AvailableValue { get; init; }
    /// <summary>
    /// Text form of InStockValue made by Quantity. The numeric value is kept separately so that
    /// totals, counts and sorting use numbers, not the formatted text.
    /// </summary>
    public string InStock => Quantity(InStockValue);
    public string Reserved { get; init; } = "";
    public string Available => Quantity(AvailableValue);
    public string ReorderPoint { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// The brush key is built from the status: "Low Stock" gives "WarningLightBrush" for the
    /// background and "WarningBrush" for the foreground.
    /// </summary>
    public IBrush? StatusBackground => StatusConverters.Brush(StatusKey + "LightBrush");
    public IBrush? StatusForeground => StatusConverters.Brush(StatusKey + "Brush");
    public bool IsHighlighted { get; init; }

    /// <summary>
    /// Any status other than the three listed, including an empty one, maps to "Success".
    /// </summary>
    private string StatusKey => Status switch { "Out of Stock" => "Error", "Low Stock" => "Warning", "Overstock" => "Info", _ => "Success" };

    /// <summary>
    /// Formats with thousands separators and up to two decimals, whatever the user's culture: 1234
    /// gives "1,234", 12.5 gives "12.5" and 0 gives "0".
    /// </summary>
    public static string Quantity(decimal value) => value.ToString("#,0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// The Stock levels page: every stocked product at each of its locations, with its units in stock, reserved and
/// available, and its status. Its actions open the stock adjustment form.
/// </summary>
public partial class StockLevelsViewModel : SortablePageViewModelBase
{
    public StockLevelsTableColumnWidths ColumnWidths => App.StockLevelsColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterItems();

    /// <summary>
    /// This array is indexed by SelectedTabIndex. Index 0 holds "", and FilterItems treats any
    /// index of 0 or below as "all statuses" and skips the status test.
    /// </summary>
    private static readonly string[] TabStatuses = ["", "Low Stock", "Out of Stock", "Overstock"];

    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("StockLevels", new Dictionary<string, bool>
    {
        ["Product"] = true, ["Sku"] = false, ["Category"] = true, ["Location"] = true, ["InStock"] = true,
        ["Reserved"] = true, ["Available"] = true, ["ReorderPoint"] = true, ["Status"] = true,
    });

    /// <summary>
    /// Each column flag starts from the value that ColumnDefaults loads for its key. The dictionary
    /// above gives the defaults, so SKU starts hidden and every other column starts shown.
    /// </summary>
    [ObservableProperty] private bool _showProductColumn = ColumnDefaults.Load("Product");
    [ObservableProperty] private bool _showSkuColumn = ColumnDefaults.Load("Sku");
    [ObservableProperty] private bool _showCategoryColumn = ColumnDefaults.Load("Category");
    [ObservableProperty] private bool _showLocationColumn = ColumnDefaults.Load("Location");
    [ObservableProperty] private bool _showInStockColumn = ColumnDefaults.Load("InStock");
    [ObservableProperty] private bool _showReservedColumn = ColumnDefaults.Load("Reserved");
    [ObservableProperty] private bool _showAvailableColumn = ColumnDefaults.Load("Available");
    [ObservableProperty] private bool _showReorderPointColumn = ColumnDefaults.Load("ReorderPoint");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private string? _searchQuery;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private string _totalUnits = "0";
    [ObservableProperty] private string _inStockCount = "0";
    [ObservableProperty] private string _lowStockCount = "0";
    [ObservableProperty] private string _outOfStockCount = "0";
    [ObservableProperty] private string _overstockCount = "0";
    [ObservableProperty] private string _emptyStateTitle = "";
    [ObservableProperty] private string _emptyStateMessage = "";
    [ObservableProperty] private bool _isFilterModalOpen;
    [ObservableProperty] private IReadOnlyList<string> _categoryOptions = [];
    [ObservableProperty] private IReadOnlyList<string> _locationOptions = [];
    /// <summary>
    /// These are the working values bound to the filter modal. They change what the table shows
    /// only once ApplyFilters copies them.
    /// </summary>
    [ObservableProperty] private string? _filterCategory = AllFilter;
    [ObservableProperty] private string? _filterLocation = AllFilter;
    [ObservableProperty] private int _activeFilterCount;

    private const string AllFilter = "All";

    /// <summary>The category and location the table shows, as applied from the filter modal.</summary>
    private (string Category, string Location) _appliedFilter = (AllFilter, AllFilter);

    /// <summary>
    /// This is true only when there are no rows at all, not when filters or search hide them.
    /// Because it is computed, LoadItems raises its change notification by hand.
    /// </summary>
    public bool ShowEmptyAddButton => _allItems.Count == 0;

    public BatchObservableCollection<StockLevelDisplayItem> PaginatedItems { get; } = new();

    private readonly List<StockLevelDisplayItem> _allItems = [];

    /// <summary>
    /// Loads once, then reloads whenever either modal view model reports a change. Cleanup removes
    /// the same two handlers.
    /// </summary>
    public StockLevelsViewModel()
    {
        LoadItems();
        App.ProductModalsViewModel.ProductsChanged += OnDataChanged;
        App.StockAdjustmentsModalsViewModel.AdjustmentsChanged += OnDataChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.ProductModalsViewModel.ProductsChanged -= OnDataChanged;
        App.StockAdjustmentsModalsViewModel.AdjustmentsChanged -= OnDataChanged;
    }

    private void OnDataChanged(object? sender, EventArgs e) => LoadItems();

    public void RefreshLocalizedStrings()
    {
        EmptyStateTitle = _allItems.Count == 0 ? "No inventory items yet".Translate() : "No items found".Translate();
        EmptyStateMessage = _allItems.Count == 0
            ? "Add products on the Products page, then add their stock here.".Translate()
            : "Try a different search or tab.".Translate();
    }

    private void LoadItems()
    {
        // The list is cleared first, so that each reload replaces every row instead of adding to
        // the old ones.
        _allItems.Clear();
        var data = App.CompanyManager.CompanyData;
        // If there is no company data, no rows are built. Products that are not IsStocked are
        // skipped.
        foreach (var product in data?.Products.Where(p => p.IsStocked) ?? [])
        {
            foreach (var locationId in StockLevels.Locations(data!, product))
            {
                var inStock = StockLevels.InStock(data!, product, locationId);
                var reserved = StockLevels.Reserved(product, locationId);
                // Available is in stock minus reserved: 10 in stock with 3 reserved gives 7.
                // Status is computed from that available figure, not from the units in stock. A
                // category or location that cannot be found by id is shown as "-".
                _allItems.Add(new StockLevelDisplayItem
                {
                    ProductId = product.Id, LocationId = locationId, Name = product.Name, Sku = product.Sku,
                    CategoryName = data!.Categories.FirstOrDefault(c => c.Id == product.CategoryId)?.Name ?? "-",
                    LocationName = data.Locations.FirstOrDefault(l => l.Id == locationId)?.Name ?? "-",
                    InStockValue = inStock, AvailableValue = inStock - reserved, Reserved = StockLevelDisplayItem.Quantity(reserved),
                    ReorderPoint = StockLevelDisplayItem.Quantity(product.ReorderPoint), Status = StockLevels.Status(product, inStock - reserved)
                });
            }
        }
        // TotalUnits sums the units in stock over every row, whatever the tab, filter or search.
        TotalUnits = StockLevelDisplayItem.Quantity(_allItems.Sum(i => i.InStockValue));
        // This counts rows with more than zero available, not products or units. A product
        // available at two locations adds 2.
        InStockCount = _allItems.Count(i => i.AvailableValue > 0).ToString();
        LowStockCount = _allItems.Count(i => i.Status == "Low Stock").ToString();
        OutOfStockCount = _allItems.Count(i => i.Status == "Out of Stock").ToString();
        OverstockCount = _allItems.Count(i => i.Status == "Overstock").ToString();
        OnPropertyChanged(nameof(ShowEmptyAddButton));
        // The empty-state texts depend on whether any rows exist, so they are refreshed after
        // every reload.
        RefreshLocalizedStrings();
        FilterItems();
    }

    private void FilterItems()
    {
        // Category and location are matched by display name, so rows shown as "-" can be chosen
        // together under the "-" option.
        var results = _allItems.Where(i => (SelectedTabIndex <= 0 || i.Status == TabStatuses[SelectedTabIndex])
            && (_appliedFilter.Category == AllFilter || i.CategoryName == _appliedFilter.Category)
            && (_appliedFilter.Location == AllFilter || i.LocationName == _appliedFilter.Location)).ToList();
        // Search looks at name, SKU, category and location. Reserved is held only as text, so its
        // sort key is worked out again as InStockValue minus AvailableValue. Name is the fallback
        // sort key passed last.
        results = SearchAndSort(results, SearchQuery, i => new[] { i.Name, i.Sku, i.CategoryName, i.LocationName }, SortColumn, SortDirection, new Dictionary<string, Func<StockLevelDisplayItem, object?>>
            {
                ["Product"] = i => i.Name, ["Sku"] = i => i.Sku, ["Category"] = i => i.CategoryName, ["Location"] = i => i.LocationName,
                ["InStock"] = i => i.InStockValue, ["Reserved"] = i => i.InStockValue - i.AvailableValue, ["Available"] = i => i.AvailableValue,
                ["ReorderPoint"] = i => i.ReorderPoint, ["Status"] = i => i.Status,
            }, i => i.Name);
        // The paged result replaces the whole visible collection in one call.
        PaginatedItems.ReplaceAll(Paginate(results, "item"));
    }

    /// <summary>
    /// The page goes back to 1 before filtering, so that a shorter result does not leave the table
    /// on a page past its end.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        CurrentPage = 1;
        FilterItems();
    }

    /// <summary>
    /// The search is run through DebounceSearch, and when it runs it resets to page 1 and filters.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterItems();
    });

    [RelayCommand]
    private void OpenFilterModal()
    {
        // The options come from the names in the current rows, with duplicates removed and sorted,
        // and "All" placed first.
        CategoryOptions = [AllFilter, .. _allItems.Select(i => i.CategoryName).Distinct().Order()];
        LocationOptions = [AllFilter, .. _allItems.Select(i => i.LocationName).Distinct().Order()];
        (FilterCategory, FilterLocation) = _appliedFilter;
        // Before this, the working values were reset to the applied filter, so choices left in a
        // modal closed without applying do not carry over.
        IsFilterModalOpen = true;
    }

    [RelayCommand]
    private void CloseFilterModal() => IsFilterModalOpen = false;

    [RelayCommand]
    private void ApplyFilters()
    {
        // A null choice is treated as "All".
        _appliedFilter = (FilterCategory ?? AllFilter, FilterLocation ?? AllFilter);
        // The count is between 0 and 2: a category chosen with location left on "All" gives 1.
        ActiveFilterCount = (_appliedFilter.Category == AllFilter ? 0 : 1) + (_appliedFilter.Location == AllFilter ? 0 : 1);
        IsFilterModalOpen = false;
        CurrentPage = 1;
        FilterItems();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        (FilterCategory, FilterLocation) = (AllFilter, AllFilter);
        // Reuses ApplyFilters, so clearing also closes the modal, resets the page, zeroes
        // ActiveFilterCount and refilters.
        ApplyFilters();
    }

    [RelayCommand]
    private void OpenAddModal() => App.StockAdjustmentsModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void AdjustStock(StockLevelDisplayItem? item)
    {
        // A null item does nothing. Otherwise the form opens preset to this row's product and
        // location.
        if (item != null)
            App.StockAdjustmentsModalsViewModel.OpenAddModal(item.ProductId, item.LocationId);
    }

    [RelayCommand]
    private void TransferStock(StockLevelDisplayItem? item)
    {
        // The same as AdjustStock, but it also passes TransferType to OpenAddModal.
        if (item != null)
            App.StockAdjustmentsModalsViewModel.OpenAddModal(item.ProductId, item.LocationId, StockAdjustmentsModalsViewModel.TransferType);
    }
}
