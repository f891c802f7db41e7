/*
 * Lets the user add, view, delete and filter stock adjustments against the company data in
 * App.CompanyManager.CompanyData, which is read afresh on each access, so option lists are rebuilt
 * every time a modal opens. Saving validates the form, then writes one StockAdjustment, or for a
 * transfer a Remove and Add pair that share a reference, straight into the data. It registers the
 * change through RecordChange with undo and redo actions and the Changed callback. Applying or
 * clearing the filter stores AppliedFilter and raises FiltersChanged, and listeners then use
 * Matches and AppliedFilterCount.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Views;

namespace ZentaVia.ViewModels;

/// <summary>A product at one location, as the adjustment form offers it.</summary>
public record InventoryItemOption(Product Product, string LocationId, string DisplayText)
{
    /// <summary>
    /// A record's generated ToString lists its members, so this override makes any text rendering
    /// of the option show DisplayText.
    /// </summary>
    public override string ToString() => DisplayText;
}

/// <summary>A product as the adjustments filter offers it.</summary>
public record ProductOption(string Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>
/// The stock adjustment modals: the new-adjustment form (add, remove, set, or transfer between two locations),
/// the details of one adjustment, delete, and the adjustments filter. Changes are undoable and raise
/// <see cref="AdjustmentsChanged"/>; an applied filter raises <see cref="FiltersChanged"/>.
/// </summary>
public partial class StockAdjustmentsModalsViewModel : ViewModelBase
{
    /// <summary>
    /// Not a StockAdjustmentType member: IsTransfer is checked before every Enum.Parse of the
    /// selected type, so this value never reaches the parser.
    /// </summary>
    public const string TransferType = "Transfer";

    /// <summary>
    /// The filter's no-type choice; ApplyFilters keeps a type only when the chosen text parses as a
    /// StockAdjustmentType.
    /// </summary>
    private const string AllTypes = "All";

    public IReadOnlyList<string> AdjustmentTypeOptions { get; } = [nameof(StockAdjustmentType.Add), nameof(StockAdjustmentType.Remove), nameof(StockAdjustmentType.Set), TransferType];

    /// <summary>
    /// Transfer is absent because a transfer is stored as a Remove record and an Add record, which
    /// these type choices already match.
    /// </summary>
    public IReadOnlyList<string> AdjustmentTypeFilterOptions { get; } = [AllTypes, nameof(StockAdjustmentType.Add), nameof(StockAdjustmentType.Remove), nameof(StockAdjustmentType.Set)];

    [ObservableProperty] private bool _isAddModalOpen;
    [ObservableProperty] private IReadOnlyList<InventoryItemOption> _inventoryItemOptions = [];
    /// <summary>
    /// CurrentStockDisplay and NewStockDisplay are computed, so each input they read raises their
    /// change notification through these attributes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentStockDisplay), nameof(NewStockDisplay))] private InventoryItemOption? _selectedInventoryItem;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NewStockDisplay), nameof(IsTransfer))] private string? _selectedAdjustmentType;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NewStockDisplay))] private string _adjustmentQuantity = "";
    [ObservableProperty] private bool _hasItemError;
    [ObservableProperty] private bool _hasQuantityError;
    [ObservableProperty] private string _referenceNumber = "";
    [ObservableProperty] private string _adjustmentReason = "";
    [ObservableProperty] private string? _transferLocationName;
    [ObservableProperty] private string? _validationMessage;

    [ObservableProperty] private bool _isViewModalOpen;
    [ObservableProperty] private StockAdjustmentDisplayItem? _viewingAdjustment;

    [ObservableProperty] private bool _isFilterModalOpen;
    [ObservableProperty] private DateTimeOffset? _filterStartDate;
    [ObservableProperty] private DateTimeOffset? _filterEndDate;
    [ObservableProperty] private IReadOnlyList<ProductOption> _productOptions = [];
    [ObservableProperty] private ProductOption? _filterSelectedProduct;
    [ObservableProperty] private string _filterAdjustmentType = AllTypes;

    public event EventHandler? AdjustmentsChanged;

    public event EventHandler? FiltersChanged;

    /// <summary>The filter the adjustments list shows: (from, to, product id, type), each optional.</summary>
    public (DateTime? From, DateTime? To, string? ProductId, StockAdjustmentType? Type) AppliedFilter { get; private set; }

    /// <summary>
    /// Counts the parts of the filter that are set; a start date plus a type gives 2.
    /// </summary>
    public int AppliedFilterCount => new object?[] { AppliedFilter.From, AppliedFilter.To, AppliedFilter.ProductId, AppliedFilter.Type }.Count(v => v != null);

    public bool IsTransfer => SelectedAdjustmentType == TransferType;

    /// <summary>
    /// The names offered as the transfer destination; SaveAdjustment resolves the chosen name back
    /// to a location.
    /// </summary>
    public IReadOnlyList<string> LocationNames => Data?.Locations.Select(l => l.Name).ToList() ?? [];

    /// <summary>
    /// Null when no item is chosen or no company is loaded; the displays then show "-".
    /// </summary>
    private decimal? CurrentStock => SelectedInventoryItem is { } item && Data is { } data ? StockLevels.InStock(data, item.Product, item.LocationId) : null;

    /// <summary>
    /// Parses with the invariant culture, so "1,250.5" gives 1250.5; empty or non-numeric text
    /// gives null, and a leading sign is accepted, leaving negatives to SaveAdjustment.
    /// </summary>
    private decimal? Quantity => decimal.TryParse(AdjustmentQuantity, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) ? q : null;

    public string CurrentStockDisplay => CurrentStock is { } stock ? StockLevelDisplayItem.Quantity(stock) : "-";

    /// <summary>
    /// For a transfer, the preview is the source location's stock after removing the quantity.
    /// </summary>
    public string NewStockDisplay => CurrentStock is { } stock && Quantity is { } quantity && SelectedAdjustmentType != null
        ? StockLevelDisplayItem.Quantity(StockLevels.Apply(stock, IsTransfer ? StockAdjustmentType.Remove : Enum.Parse<StockAdjustmentType>(SelectedAdjustmentType), quantity))
        : "-";

    /// <summary>Opens the new-adjustment form, with the product at the location chosen when given.</summary>
    public void OpenAddModal(string? productId = null, string? locationId = null, string type = nameof(StockAdjustmentType.Add))
    {
        var data = Data;
        // One option for each stocked product at each location StockLevels.Locations returns for
        // it, shown as "Name (SKU) - Location"; the SKU part is left out when the SKU is empty.
        InventoryItemOptions = data?.Products.Where(p => p.IsStocked)
            .SelectMany(p => StockLevels.Locations(data, p).Select(l => new InventoryItemOption(p, l,
                $"{p.Name}{(p.Sku.Length > 0 ? $" ({p.Sku})" : "")} - {data.Locations.FirstOrDefault(x => x.Id == l)?.Name}")))
            .ToList() ?? [];
        // Preselects only when both the product and the location match; otherwise nothing is
        // selected.
        SelectedInventoryItem = InventoryItemOptions.FirstOrDefault(o => o.Product.Id == productId && o.LocationId == locationId);
        SelectedAdjustmentType = type;
        (AdjustmentQuantity, ReferenceNumber, AdjustmentReason, TransferLocationName, ValidationMessage) = ("", "", "", null, null);
        HasItemError = HasQuantityError = false;
        // These read Data directly, and the selected-item setter raises nothing when the same
        // option is chosen again, so they are refreshed by hand.
        OnPropertyChanged(nameof(LocationNames));
        OnPropertyChanged(nameof(CurrentStockDisplay));
        IsAddModalOpen = true;
    }

    [RelayCommand]
    private void CloseAddModal() => IsAddModalOpen = false;

    [RelayCommand]
    private void CancelAddModal() => IsAddModalOpen = false;

    /// <summary>The empty item list's "Create one": products are made on the Products page.</summary>
    [RelayCommand]
    private void NavigateToInventory()
    {
        IsAddModalOpen = false;
        MainWindow.Navigate("Products");
    }

    [RelayCommand]
    private void SaveAdjustment()
    {
        // All checks run before the return, so every error shows at once.
        HasItemError = SelectedInventoryItem == null;
        var quantity = Quantity;
        // Negative quantities are always rejected; zero is allowed only for Set, e.g. setting
        // stock to 0, so a transfer needs more than 0.
        HasQuantityError = quantity is not { } q || q < 0 || (q == 0 && SelectedAdjustmentType != nameof(StockAdjustmentType.Set));
        ValidationMessage = SelectedAdjustmentType == null ? "Please select an adjustment type.".Translate()
            : IsTransfer && string.IsNullOrWhiteSpace(TransferLocationName) ? "Please enter the location to transfer to.".Translate()
            : null;
        // With no company loaded the save does nothing and the form stays open.
        if (HasItemError || HasQuantityError || ValidationMessage != null || Data is not { } data)
            return;
        var item = SelectedInventoryItem!;
        var added = new List<StockAdjustment>();
        if (IsTransfer)
        {
            var to = StockLevels.LocationNamed(data, TransferLocationName);
            // Locations are compared by id, so a transfer to the location the stock is already at
            // is refused before anything is written.
            if (to.Id == item.LocationId)
            {
                ValidationMessage = "Choose another location than the one the stock is at.".Translate();
                return;
            }
            // A typed reference is used as is; otherwise one is made from the next adjustment id,
            // with "ADJ" replaced by "TRF".
            var reference = ReferenceNumber.Trim().Length > 0 ? ReferenceNumber.Trim() : new IdGenerator(data).NextStockAdjustmentId().Replace("ADJ", "TRF");
            // The source gets a Remove and the destination an Add of the same quantity, under one
            // reference; each reason is the typed one or a generated "Transfer to/from" text.
            added.Add(Adjust(data, item.Product, item.LocationId, StockAdjustmentType.Remove, quantity!.Value, reference,
                Reason("Transfer to {0}", to.Name)));
            added.Add(Adjust(data, item.Product, to.Id, StockAdjustmentType.Add, quantity.Value, reference,
                Reason("Transfer from {0}", data.Locations.FirstOrDefault(l => l.Id == item.LocationId)?.Name ?? "")));
        }
        else
        {
            // SelectedAdjustmentType was checked for null above, and it is not Transfer here.
            added.Add(Adjust(data, item.Product, item.LocationId, Enum.Parse<StockAdjustmentType>(SelectedAdjustmentType!), quantity!.Value,
                ReferenceNumber.Trim(), AdjustmentReason.Trim()));
        }
        // The records are already in the data; undo removes every one of them and redo restores
        // them, so a transfer is undone as one step.
        RecordChange($"Adjust stock of '{item.Product.Name}'",
            () => added.ForEach(a => RecordLists.RemoveRecord(data.StockAdjustments, a)),
            () => added.ForEach(a => RecordLists.RestoreRecord(data.StockAdjustments, a)), Changed);
        IsAddModalOpen = false;
    }

    /// <summary>
    /// A typed reason wins; the translated format is only a fallback.
    /// </summary>
    private string Reason(string format, string location) =>
        AdjustmentReason.Trim().Length > 0 ? AdjustmentReason.Trim() : format.TranslateFormat(location);

    private static StockAdjustment Adjust(CompanyData data, Product product, string locationId, StockAdjustmentType type, decimal quantity, string reference, string reason)
    {
        // Stock is read before the record is added, and NewStock comes from applying the type and
        // quantity to it, so the record keeps both sides of the change.
        var previous = StockLevels.InStock(data, product, locationId);
        var adjustment = new StockAdjustment
        {
            Id = new IdGenerator(data).NextStockAdjustmentId(), Date = DateTime.Now, ProductId = product.Id, LocationId = locationId, Type = type,
            Quantity = quantity, PreviousStock = previous, NewStock = StockLevels.Apply(previous, type, quantity), Reference = reference, Reason = reason
        };
        data.StockAdjustments.Add(adjustment);
        return adjustment;
    }

    public void OpenViewModal(StockAdjustmentDisplayItem item)
    {
        ViewingAdjustment = item;
        IsViewModalOpen = true;
    }

    [RelayCommand]
    private void CloseViewModal() => IsViewModalOpen = false;

    /// <summary>
    /// An unknown id or a missing company returns quietly; an exception from the confirmation or
    /// the deletion is logged and not rethrown.
    /// </summary>
    public async Task DeleteAsync(string id)
    {
        try
        {
            if (Data is not { } data || data.StockAdjustments.FirstOrDefault(a => a.Id == id) is not { } adjustment)
                return;
            await DeleteRecordAsync(data.StockAdjustments, adjustment, "Delete Adjustment".Translate(),
                "Are you sure you want to delete this stock adjustment?\n\n{0}".TranslateFormat(adjustment.Id), $"Delete stock adjustment '{adjustment.Id}'", Changed);
        }
        catch (Exception ex)
        {
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "StockAdjustment.Delete");
        }
    }

    public void OpenFilterModal()
    {
        // The form is loaded from AppliedFilter, so closing without applying leaves the list's
        // filter unchanged.
        ProductOptions = Data?.Products.Where(p => p.IsStocked).Select(p => new ProductOption(p.Id, p.Name)).ToList() ?? [];
        FilterStartDate = AppliedFilter.From;
        FilterEndDate = AppliedFilter.To;
        // A product that is no longer stocked is not in the list, so the selection is empty.
        FilterSelectedProduct = ProductOptions.FirstOrDefault(p => p.Id == AppliedFilter.ProductId);
        FilterAdjustmentType = AppliedFilter.Type?.ToString() ?? AllTypes;
        IsFilterModalOpen = true;
    }

    [RelayCommand]
    private void CloseFilterModal() => IsFilterModalOpen = false;

    [RelayCommand]
    public void ClearFilters()
    {
        (FilterStartDate, FilterEndDate, FilterSelectedProduct, FilterAdjustmentType) = (null, null, null, AllTypes);
        // Clearing applies at once: the empty filter is stored, the modal closes and
        // FiltersChanged is raised.
        ApplyFilters();
    }

    [RelayCommand]
    private void ApplyFilters()
    {
        // Only the date part of each picked date is kept; the end date's whole day is covered by
        // Matches.
        AppliedFilter = (FilterStartDate?.Date, FilterEndDate?.Date, FilterSelectedProduct?.Id,
            Enum.TryParse<StockAdjustmentType>(FilterAdjustmentType, out var type) ? type : null);
        IsFilterModalOpen = false;
        FiltersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Whether the adjustment passes the applied filter (the end date includes its whole day).</summary>
    public bool Matches(StockAdjustment a) =>
        (AppliedFilter.From is not { } from || a.Date >= from) && (AppliedFilter.To is not { } to || a.Date < to.AddDays(1))
        && (AppliedFilter.ProductId is not { } product || a.ProductId == product) && (AppliedFilter.Type is not { } type || a.Type == type);

    /// <summary>
    /// Read on every access, so a company switch shows up at the next open or save.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private void Changed() => AdjustmentsChanged?.Invoke(this, EventArgs.Empty);
}
