/*
 * Lists stock adjustments from the company data as display items, each paired with its record in
 * _all. LoadAdjustments rebuilds that cache when the page is built and whenever the shared modals
 * view model raises AdjustmentsChanged or FiltersChanged. FilterAdjustments then applies the
 * modals' filter and the type tab, computes the totals from that set, runs search and sort, and
 * puts one page into Adjustments. Sort and page changes rerun it through OnSortOrPageChanged,
 * while tab and search changes also go back to page 1. Cleanup must run to detach from the modals
 * view model, which App holds.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Converters;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Helpers;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One stock adjustment, as its table row and its details modal show it.</summary>
public class StockAdjustmentDisplayItem
{
    public string Id { get; init; } = "";
    public DateTime Date { get; init; }
    public string DateFormatted => DateFormatService.Format(Date);
    /// <summary>
    /// Invariant culture, so the time reads like "2:05 PM" whatever the user's locale.
    /// </summary>
    public string TimeFormatted => Date.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    public string Reference { get; init; } = "";
    public string ItemName { get; init; } = "";
    public string ItemSku { get; init; } = "";
    public string LocationName { get; init; } = "";
    public StockAdjustmentType Type { get; init; }
    public decimal Change { get; init; }
    public string TypeDisplay => Type.ToString();
    /// <summary>
    /// The sign is added here only for a positive change; zero gets none.
    /// </summary>
    public string ChangeInQuantityDisplay => (Change > 0 ? "+" : "") + StockLevelDisplayItem.Quantity(Change);
    public IBrush? ChangeInQuantityColor => StatusConverters.Brush(Change < 0 ? "ErrorBrush" : Change > 0 ? "SuccessBrush" : "TextSecondaryBrush");
    /// <summary>
    /// With TypeKey, Add uses SuccessBrush and SuccessLightBrush, Remove uses the Error pair, and
    /// every other type uses the Info pair.
    /// </summary>
    public IBrush? TypeColor => StatusConverters.Brush(TypeKey + "Brush");
    public IBrush? TypeBackground => StatusConverters.Brush(TypeKey + "LightBrush");
    public string PreviousQuantityDisplay { get; init; } = "";
    public string NewQuantityDisplay { get; init; } = "";
    public string Reason { get; init; } = "";
    public bool IsReadOnly { get; init; }

    private string TypeKey => Type switch { StockAdjustmentType.Add => "Success", StockAdjustmentType.Remove => "Error", _ => "Info" };
}

/// <summary>
/// The Stock adjustments page: every adjustment with tabs by type, search, the filter of
/// <see cref="StockAdjustmentsModalsViewModel"/>, sort, paging and column choice; view and delete.
/// </summary>
public partial class StockAdjustmentsPageViewModel : SortablePageViewModelBase
{
    public StockAdjustmentsTableColumnWidths StockAdjustmentColumnWidths => App.StockAdjustmentsColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterAdjustments();

    /// <summary>
    /// The keys must match the Show{Key}Column property names, because the base class finds those
    /// properties by name to reset and save each choice.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("StockAdjustments", new Dictionary<string, bool>
    {
        ["Date"] = true, ["Reference"] = true, ["Product"] = true, ["Location"] = true, ["Adjustment"] = true,
        ["Previous"] = true, ["New"] = true, ["Reason"] = true,
    });

    /// <summary>
    /// Each column starts from the user's saved choice, or from the default above when none is
    /// saved.
    /// </summary>
    [ObservableProperty] private bool _showDateColumn = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _showReferenceColumn = ColumnDefaults.Load("Reference");
    [ObservableProperty] private bool _showProductColumn = ColumnDefaults.Load("Product");
    [ObservableProperty] private bool _showLocationColumn = ColumnDefaults.Load("Location");
    [ObservableProperty] private bool _showAdjustmentColumn = ColumnDefaults.Load("Adjustment");
    [ObservableProperty] private bool _showPreviousColumn = ColumnDefaults.Load("Previous");
    [ObservableProperty] private bool _showNewColumn = ColumnDefaults.Load("New");
    [ObservableProperty] private bool _showReasonColumn = ColumnDefaults.Load("Reason");
    [ObservableProperty] private string? _tableSearch;
    [ObservableProperty] private int _selectedStatusIndex;
    [ObservableProperty] private string _statTotalAdjustments = "0";
    [ObservableProperty] private string _statTotalAdded = "0";
    [ObservableProperty] private string _statTotalRemoved = "0";
    [ObservableProperty] private string _statNetChange = "0";

    /// <summary>
    /// Mirrors the modals' filter count; LoadAdjustments raises its change after each filter or
    /// data change.
    /// </summary>
    public int TableActiveFilterCount => Modals.AppliedFilterCount;

    public BatchObservableCollection<StockAdjustmentDisplayItem> Adjustments { get; } = new();

    /// <summary>
    /// Keeps each record next to its display item, so filtering reads the record and showing reads
    /// the item without rebuilding either.
    /// </summary>
    private readonly List<(StockAdjustment Record, StockAdjustmentDisplayItem Item)> _all = [];

    private static StockAdjustmentsModalsViewModel Modals => App.StockAdjustmentsModalsViewModel;

    public StockAdjustmentsPageViewModel()
    {
        // The list is filled before subscribing, so the first event only ever refreshes a loaded
        // page.
        LoadAdjustments();
        Modals.AdjustmentsChanged += OnChanged;
        Modals.FiltersChanged += OnChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        Modals.AdjustmentsChanged -= OnChanged;
        Modals.FiltersChanged -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e) => LoadAdjustments();

    private void LoadAdjustments()
    {
        _all.Clear();
        var data = App.CompanyManager.CompanyData;
        foreach (var a in data?.StockAdjustments ?? [])
        {
            // A deleted product shows its id and an empty SKU; a missing location shows an empty
            // name.
            var product = data!.Products.FirstOrDefault(p => p.Id == a.ProductId);
            _all.Add((a, new StockAdjustmentDisplayItem
            {
                Id = a.Id, Date = a.Date, Reference = a.Reference, ItemName = product?.Name ?? a.ProductId, ItemSku = product?.Sku ?? "",
                LocationName = data.Locations.FirstOrDefault(l => l.Id == a.LocationId)?.Name ?? "", Type = a.Type, Change = a.NewStock - a.PreviousStock,
                PreviousQuantityDisplay = StockLevelDisplayItem.Quantity(a.PreviousStock), NewQuantityDisplay = StockLevelDisplayItem.Quantity(a.NewStock),
                Reason = a.Reason
            }));
        }
        // FiltersChanged also lands here, so the filter count badge is refreshed with the list.
        OnPropertyChanged(nameof(TableActiveFilterCount));
        FilterAdjustments();
    }

    private void FilterAdjustments()
    {
        // Tab 0 shows all types; tab n shows the type whose enum value is n - 1, e.g. tab 2 keeps
        // value 1.
        var shown = _all.Where(x => Modals.Matches(x.Record) && (SelectedStatusIndex <= 0 || (int)x.Record.Type == SelectedStatusIndex - 1)).ToList();
        StatTotalAdjustments = shown.Count.ToString();
        // Totals cover the filtered set before search: changes +5, -3 and +2 give added 7, removed
        // 3 and net +4.
        StatTotalAdded = StockLevelDisplayItem.Quantity(shown.Sum(x => Math.Max(0, x.Item.Change)));
        StatTotalRemoved = StockLevelDisplayItem.Quantity(shown.Sum(x => Math.Max(0, -x.Item.Change)));
        StatNetChange = shown.Sum(x => x.Item.Change) is var net && net > 0 ? "+" + StockLevelDisplayItem.Quantity(net) : StockLevelDisplayItem.Quantity(net);
        var results = shown.Select(x => x.Item).ToList();
        // The ranking covers reference, product, SKU, location, reason and id; with no sort, the
        // default key sorts newest first.
        results = SearchAndSort(results, TableSearch, i => new[] { i.Reference, i.ItemName, i.ItemSku, i.LocationName, i.Reason, i.Id }, SortColumn, SortDirection, new Dictionary<string, Func<StockAdjustmentDisplayItem, object?>>
            {
                ["Date"] = i => i.Date, ["Reference"] = i => i.Reference, ["Product"] = i => i.ItemName, ["Location"] = i => i.LocationName,
                ["Quantity"] = i => i.Change, ["Previous"] = i => i.PreviousQuantityDisplay, ["New"] = i => i.NewQuantityDisplay, ["Reason"] = i => i.Reason,
            }, i => -i.Date.Ticks);
        // Paginate clamps the page to the new page count and sets the "Showing" text before the
        // rows are swapped in.
        Adjustments.ReplaceAll(Paginate(results, "adjustment"));
    }

    partial void OnSelectedStatusIndexChanged(int value)
    {
        // A real page change already reruns the filter through OnCurrentPageChanged; the direct
        // call covers the case where the page was already 1.
        CurrentPage = 1;
        FilterAdjustments();
    }

    partial void OnTableSearchChanged(string? value) => DebounceSearch(() =>
    {
        // Runs only once typing has paused for the base class's debounce interval.
        CurrentPage = 1;
        FilterAdjustments();
    });

    [RelayCommand]
    private void AddStockAdjustment() => Modals.OpenAddModal();

    [RelayCommand]
    private void FilterStockAdjustments() => Modals.OpenFilterModal();

    [RelayCommand]
    private void ClearAllStockAdjustmentFilters() => Modals.ClearFilters();

    [RelayCommand]
    private void ViewAdjustment(StockAdjustmentDisplayItem? item)
    {
        if (item != null)
            Modals.OpenViewModal(item);
    }

    [RelayCommand]
    private async Task DeleteAdjustment(StockAdjustmentDisplayItem? item)
    {
        if (item != null)
            await Modals.DeleteAsync(item.Id);
    }
}
