/*
 * Lists the company's rental items with how many units are free today. LoadItems builds one
 * display row per item, deriving its status and formatted rates. FilterItems passes those rows
 * through the base class's search, sort and paging into Items. Rows are rebuilt on construction,
 * on RentalsChanged from the records modals, and on an undo matching "Rental Inventory"; search,
 * sort and page changes only refilter. The row commands open the shared modals by item Id and
 * change no data here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Rentals;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Rental Inventory table.</summary>
public class RentalItemDisplayItem
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// Kept as a number so the Available column sorts by count, while AvailableText is for display.
    /// </summary>
    public int Free { get; init; }
    public string AvailableText { get; init; } = "";
    /// <summary>
    /// The numeric rates are the sort keys; the matching text fields are for display only.
    /// </summary>
    public decimal DailyRate { get; init; }
    public decimal WeeklyRate { get; init; }
    public decimal MonthlyRate { get; init; }
    public string DailyRateText { get; init; } = "";
    public string WeeklyRateText { get; init; } = "";
    public string MonthlyRateText { get; init; } = "";
    /// <summary>
    /// True only for the "Available" status, so items in maintenance or with none free cannot be
    /// rented out from the row.
    /// </summary>
    public bool CanRentOut { get; init; }
    public bool IsHighlighted { get; init; }
}

/// <summary>
/// The Rental Inventory page: the rental items with how many are free today, search, sort, paging and column
/// choice. The item and rental forms are owned by <see cref="RentalRecordsModalsViewModel"/>, the availability
/// modal by <see cref="RentalAvailabilityViewModel"/>; this page reloads on their changes.
/// </summary>
public partial class RentalInventoryPageViewModel : SortablePageViewModelBase
{
    public RentalInventoryTableColumnWidths ColumnWidths => App.RentalInventoryColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterItems();

    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("RentalInventory", new Dictionary<string, bool>
    {
        ["Name"] = true,
        ["Status"] = true,
        ["Available"] = true,
        ["DailyRate"] = true,
        ["WeeklyRate"] = true,
        ["MonthlyRate"] = true,
    });

    [ObservableProperty] private bool _showNameColumn = ColumnDefaults.Load("Name");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private bool _showAvailableColumn = ColumnDefaults.Load("Available");
    [ObservableProperty] private bool _showDailyRateColumn = ColumnDefaults.Load("DailyRate");
    [ObservableProperty] private bool _showWeeklyRateColumn = ColumnDefaults.Load("WeeklyRate");
    [ObservableProperty] private bool _showMonthlyRateColumn = ColumnDefaults.Load("MonthlyRate");
    [ObservableProperty] private string? _searchQuery;

    public BatchObservableCollection<RentalItemDisplayItem> Items { get; } = new();

    /// <summary>
    /// Every item's row before search; Items holds only the current page.
    /// </summary>
    private readonly List<RentalItemDisplayItem> _allItems = [];

    public RentalInventoryPageViewModel()
    {
        LoadItems();
        EnableDeferredUndoRefresh(p => p == "Rental Inventory", LoadItems);
        // Reloads when rentals change, since rentals change the free counts and status.
        App.RentalRecordsModalsViewModel.RentalsChanged += OnRentalsChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.RentalRecordsModalsViewModel.RentalsChanged -= OnRentalsChanged;
    }

    private void OnRentalsChanged(object? sender, EventArgs e) => LoadItems();

    private void LoadItems()
    {
        // Cleared before the company check, so a reload never keeps stale rows in _allItems.
        _allItems.Clear();
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        var currency = CurrencyService.CurrentCurrencyCode;
        // A zero rate shows as a dash; for example, a weekly rate of 0 gives "—".
        string Rate(decimal amount) => amount == 0 ? "—" : CurrencyInfo.FormatAmount(amount, currency);
        foreach (var item in data.RentalItems)
        {
            var free = RentalAvailability.Free(item, data.RentalRecords, DateTime.Today, DateTime.Today);
            // Maintenance wins over everything else; otherwise zero free gives the display-only
            // status "Rented Out", and any other count gives Available.
            var status = item.Status == RentalItem.InMaintenance ? RentalItem.InMaintenance : free == 0 ? "Rented Out" : RentalItem.Available;
            // Detail prefers the description; without one it shows the deposit when it is above
            // zero, or else stays empty.
            _allItems.Add(new RentalItemDisplayItem
            {
                Id = item.Id, Name = item.Name, Status = status, Free = free,
                Detail = !string.IsNullOrWhiteSpace(item.Description) ? item.Description : item.SecurityDeposit > 0 ? "Deposit {0}".TranslateFormat(Rate(item.SecurityDeposit)) : "",
                AvailableText = "{0} of {1}".TranslateFormat(free, item.TotalQuantity),
                DailyRate = item.DailyRate, WeeklyRate = item.WeeklyRate, MonthlyRate = item.MonthlyRate,
                DailyRateText = Rate(item.DailyRate), WeeklyRateText = Rate(item.WeeklyRate), MonthlyRateText = Rate(item.MonthlyRate),
                CanRentOut = status == RentalItem.Available
            });
        }
        FilterItems();
    }

    private void FilterItems()
    {
        var results = _allItems.ToList();
        // The status text is searchable too, so typing "Rented Out" finds items with none free;
        // Name is passed as the last selector.
        results = SearchAndSort(results, SearchQuery, i => new[] { i.Name, i.Detail, i.Status, i.Id }, SortColumn, SortDirection, new Dictionary<string, Func<RentalItemDisplayItem, object?>>
            {
                ["Name"] = i => i.Name,
                ["Status"] = i => i.Status,
                ["Available"] = i => i.Free,
                ["DailyRate"] = i => i.DailyRate,
                ["WeeklyRate"] = i => i.WeeklyRate,
                ["MonthlyRate"] = i => i.MonthlyRate,
            }, i => i.Name);
        Items.ReplaceAll(Paginate(results, "item"));
    }

    /// <summary>
    /// Returns to page 1 so that a narrower result cannot leave the view past its last page.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterItems();
    });

    [RelayCommand]
    private void OpenAddModal() => App.RentalRecordsModalsViewModel.OpenAddItemModal();

    [RelayCommand]
    private void ViewAvailability(RentalItemDisplayItem? item)
    {
        if (item != null)
            App.RentalAvailabilityViewModel.Open(item.Id);
    }

    [RelayCommand]
    private void RentOut(RentalItemDisplayItem? item)
    {
        // Passes the item's Id so the new rental form opens with this item on its first line.
        if (item != null)
            App.RentalRecordsModalsViewModel.OpenNewRecordModal(item.Id);
    }

    [RelayCommand]
    private void EditItem(RentalItemDisplayItem? item)
    {
        if (item != null)
            App.RentalRecordsModalsViewModel.OpenEditItemModal(item.Id);
    }

    [RelayCommand]
    private async Task DeleteItem(RentalItemDisplayItem? item)
    {
        if (item != null)
            await App.RentalRecordsModalsViewModel.DeleteItemAsync(item.Id);
    }
}
