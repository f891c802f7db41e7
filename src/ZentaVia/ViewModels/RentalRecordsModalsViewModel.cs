/*
 * Holds the state of three modals over the company's rental data: the item form, the rental form
 * with its lines, and the return form. Each save checks the text fields and builds a fresh object.
 * It then either copies that object onto the existing one or adds it with a new Id. Undo and redo
 * actions copy the old or new values back, and each path passes Changed so that the inventory and
 * availability views reload. RentalLineItemViewModel keeps a reference to its owner, whose Days
 * drive each line's amount and whose RefreshTotal each line calls when its item or quantity
 * changes.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Rentals;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One item line of the rental form: the item, how many, and what they cost for the rental's days.</summary>
public partial class RentalLineItemViewModel(RentalRecordsModalsViewModel owner) : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtotal))] private RentalItem? _item;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Subtotal))] private string _quantity = "1";
    [ObservableProperty] private bool _hasItemError;
    [ObservableProperty] private string? _itemErrorMessage;

    /// <summary>
    /// Text that does not parse counts as 0; SaveRecord rejects anything below 1.
    /// </summary>
    public int QuantityValue => int.TryParse(Quantity, out var n) ? n : 0;

    /// <summary>
    /// The owner's Days at the time of reading; for example, 2 units at a Charge of 30 for the
    /// rental's days give 60.
    /// </summary>
    public decimal Amount => Item is null ? 0 : Item.Charge(owner.Days) * QuantityValue;

    public string Subtotal => CurrencyInfo.FormatAmount(Amount, CurrencyService.CurrentCurrencyCode);

    /// <summary>
    /// Choosing an item clears an earlier missing-item error on this line before the total is
    /// recomputed.
    /// </summary>
    partial void OnItemChanged(RentalItem? value)
    {
        HasItemError = false;
        ItemErrorMessage = null;
        owner.RefreshTotal();
    }

    partial void OnQuantityChanged(string value) => owner.RefreshTotal();

    /// <summary>
    /// Subtotal depends on the owner's Days, which the line cannot observe, so the owner calls this
    /// when the dates change.
    /// </summary>
    public void RefreshSubtotal() => OnPropertyChanged(nameof(Subtotal));
}

/// <summary>
/// The rental forms: add/edit a rental item, add/edit a rental (customer, items, dates) refused where more units are
/// asked than are free, and the return of a rental with its charge from the days held. Every change is undoable and
/// raises <see cref="RentalsChanged"/>.
/// </summary>
public partial class RentalRecordsModalsViewModel : ViewModelBase
{
    public IReadOnlyList<string> ItemStatuses { get; } = [RentalItem.Available, RentalItem.InMaintenance];

    public event EventHandler? RentalsChanged;

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private static DateTime Today => DateTime.Today;

    private void Changed() => RentalsChanged?.Invoke(this, EventArgs.Empty);

    // ─── Rental item form ────────────────────────────────────────────────

    [ObservableProperty] private bool _isItemModalOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ItemModalTitle))] private bool _isEditingItem;
    [ObservableProperty] private string _itemName = "";
    [ObservableProperty] private string _itemDescription = "";
    [ObservableProperty] private string _itemQuantity = "1";
    [ObservableProperty] private string _dailyRate = "";
    [ObservableProperty] private string _weeklyRate = "";
    [ObservableProperty] private string _monthlyRate = "";
    [ObservableProperty] private string _securityDeposit = "";
    [ObservableProperty] private string _itemStatus = RentalItem.Available;
    [ObservableProperty] private string? _itemError;

    /// <summary>
    /// Null while adding; set to the stored item while editing, and SaveItem branches on it.
    /// </summary>
    private RentalItem? _editingItem;
    /// <summary>
    /// The rental line that opened the item form through NavigateToNewItem; a newly saved item is
    /// placed on it.
    /// </summary>
    private RentalLineItemViewModel? _lineAwaitingItem;

    public string ItemModalTitle => IsEditingItem ? "Edit Rental Item".Translate() : "Add Rental Item".Translate();

    public void OpenAddItemModal()
    {
        _editingItem = null;
        // Filling from a blank item resets every field and error for the add form.
        FillItem(new RentalItem());
        IsEditingItem = false;
        IsItemModalOpen = true;
    }

    public void OpenEditItemModal(string id)
    {
        if (Data?.RentalItems.FirstOrDefault(i => i.Id == id) is not { } item)
            return;
        _editingItem = item;
        FillItem(item);
        IsEditingItem = true;
        IsItemModalOpen = true;
    }

    private void FillItem(RentalItem item)
    {
        ItemError = null;
        (ItemName, ItemDescription, ItemQuantity, ItemStatus) = (item.Name, item.Description, item.TotalQuantity.ToString(CultureInfo.InvariantCulture), item.Status);
        (DailyRate, WeeklyRate, MonthlyRate, SecurityDeposit) = (Money(item.DailyRate), Money(item.WeeklyRate), Money(item.MonthlyRate), Money(item.SecurityDeposit));
    }

    /// <summary>
    /// Zero shows as an empty field; 12.50 shows as "12.5".
    /// </summary>
    private static string Money(decimal amount) => amount == 0 ? "" : amount.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Blank text counts as 0, while negative or unreadable text gives null; the invariant culture
    /// reads "1,234.5" as 1234.5.
    /// </summary>
    private static decimal? ParseMoney(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) && amount >= 0 ? amount : null;

    [RelayCommand]
    private void CloseItemModal()
    {
        IsItemModalOpen = false;
        // Dropping the waiting line keeps a later, unrelated item save from filling it.
        _lineAwaitingItem = null;
    }

    [RelayCommand]
    private void SaveItem()
    {
        if (Data is not { } data)
            return;
        var quantity = int.TryParse(ItemQuantity, out var n) ? n : 0;
        var rates = new[] { ParseMoney(DailyRate), ParseMoney(WeeklyRate), ParseMoney(MonthlyRate), ParseMoney(SecurityDeposit) };
        // The first failing check sets the message; the deposit may be zero, but daily, weekly and
        // monthly cannot all be.
        ItemError = string.IsNullOrWhiteSpace(ItemName) ? "Enter the item's name.".Translate()
            : quantity < 1 ? "Enter how many units the fleet holds.".Translate()
            : rates.Any(r => r is null) ? "Enter the rates and deposit as amounts.".Translate()
            : rates[0] == 0 && rates[1] == 0 && rates[2] == 0 ? "Enter at least one rate.".Translate()
            : null;
        if (ItemError != null)
            return;
        var values = new RentalItem
        {
            Name = ItemName.Trim(), Description = ItemDescription.Trim(), TotalQuantity = quantity, Status = ItemStatus,
            DailyRate = rates[0]!.Value, WeeklyRate = rates[1]!.Value, MonthlyRate = rates[2]!.Value, SecurityDeposit = rates[3]!.Value
        };
        if (_editingItem is { } item)
        {
            // The snapshot is taken before the copy so undo can restore the old values.
            var before = item.Clone();
            values.Id = item.Id;
            // Copies onto the existing object rather than replacing it, so every list and line
            // that holds this item sees the change.
            CopyItem(values, item);
            RecordChange($"Edit rental item '{item.Name}'", () => CopyItem(before, item), () => CopyItem(values, item), Changed);
        }
        else
        {
            // New Ids come from the company data, since IdGenerator is built from it.
            values.Id = new IdGenerator(data).NextRentalItemId();
            AddRecord(data.RentalItems, values, $"Add rental item '{values.Name}'", Changed);
        }
        IsItemModalOpen = false;
        // Only a newly added item fills the waiting line; InventoryItems is reloaded first so the
        // new item is among the choices before it is set.
        if (_lineAwaitingItem is { } line && _editingItem is null)
        {
            InventoryItems = data.RentalItems.ToList();
            line.Item = values;
        }
        _lineAwaitingItem = null;
    }

    private static void CopyItem(RentalItem from, RentalItem to) =>
        (to.Name, to.Description, to.TotalQuantity, to.Status, to.DailyRate, to.WeeklyRate, to.MonthlyRate, to.SecurityDeposit) =
        (from.Name, from.Description, from.TotalQuantity, from.Status, from.DailyRate, from.WeeklyRate, from.MonthlyRate, from.SecurityDeposit);

    public async Task DeleteItemAsync(string id)
    {
        try
        {
            // An unknown Id or no company returns without asking.
            if (Data is not { } data || data.RentalItems.FirstOrDefault(i => i.Id == id) is not { } item)
                return;
            await DeleteRecordAsync(data.RentalItems, item, "Delete Rental Item".Translate(),
                "Are you sure you want to delete this rental item?\n\n{0}".TranslateFormat(item.Name), $"Delete rental item '{item.Name}'", Changed);
        }
        catch (Exception ex)
        {
            // Any failure is logged under the UI category and not rethrown to the command.
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "RentalItem.Delete");
        }
    }

    // ─── Rental form ─────────────────────────────────────────────────────

    [ObservableProperty] private bool _isRecordModalOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RecordModalTitle))] private bool _isEditingRecord;
    [ObservableProperty] private IReadOnlyList<RentalItem> _inventoryItems = [];
    [ObservableProperty] private IReadOnlyList<Customer> _customers = [];
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private DateTimeOffset? _startDate;
    [ObservableProperty] private DateTimeOffset? _dueDate;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string? _recordError;
    [ObservableProperty] private string _totalText = "";

    /// <summary>
    /// Null for a new rental; set while editing, and passed to the free check in FreeError.
    /// </summary>
    private RentalRecord? _editingRecord;

    public ObservableCollection<RentalLineItemViewModel> LineItems { get; } = [];

    public string RecordModalTitle => IsEditingRecord ? "Edit Rental".Translate() : "New Rental".Translate();

    /// <summary>The days from the start to the due date, at least one.</summary>
    public int Days => StartDate is { } start && DueDate is { } due ? Math.Max(1, (due.Date - start.Date).Days) : 1;

    /// <summary>
    /// Date changes change Days, so every subtotal and the total are recomputed. A start on the 3rd
    /// and a due date on the 5th give 2 days, while the same day, a due date before the start or a
    /// missing date give 1.
    /// </summary>
    partial void OnStartDateChanged(DateTimeOffset? value) => RefreshTotal();

    partial void OnDueDateChanged(DateTimeOffset? value) => RefreshTotal();

    public void RefreshTotal()
    {
        foreach (var line in LineItems)
            line.RefreshSubtotal();
        // Subtotals are refreshed before the total; the singular wording is chosen when Days is 1.
        TotalText = (Days == 1 ? "{0} for 1 day" : "{0} for {1} days").TranslateFormat(CurrencyInfo.FormatAmount(LineItems.Sum(l => l.Amount), CurrencyService.CurrentCurrencyCode), Days);
    }

    /// <summary>Opens the new rental form, with <paramref name="itemId"/> on its first line when given.</summary>
    public void OpenNewRecordModal(string? itemId = null)
    {
        if (Data is not { } data)
            return;
        _editingRecord = null;
        // A new rental starts today and is due tomorrow; with no item given, the empty Id matches
        // no item, so the line starts blank.
        FillRecord(new RentalRecord { StartDate = Today, DueDate = Today.AddDays(1), Items = [new RentalLineItem { ItemId = itemId ?? "" }] }, data);
        IsEditingRecord = false;
        IsRecordModalOpen = true;
    }

    public void OpenEditRecordModal(string id)
    {
        if (Data is not { } data || data.RentalRecords.FirstOrDefault(r => r.Id == id) is not { } record)
            return;
        _editingRecord = record;
        FillRecord(record, data);
        IsEditingRecord = true;
        IsRecordModalOpen = true;
    }

    private void FillRecord(RentalRecord record, CompanyData data)
    {
        // The lists are copied on each opening, so items and customers added since appear.
        InventoryItems = data.RentalItems.ToList();
        Customers = data.Customers.ToList();
        // A customer that no longer exists leaves none selected, which the save then rejects.
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == record.CustomerId);
        (StartDate, DueDate, Notes, RecordError) = (record.StartDate, record.DueDate, record.Notes, null);
        LineItems.Clear();
        // A line whose item no longer exists gets a null Item and fails the check on save.
        foreach (var line in record.Items)
            LineItems.Add(new RentalLineItemViewModel(this) { Item = InventoryItems.FirstOrDefault(i => i.Id == line.ItemId), Quantity = line.Quantity.ToString(CultureInfo.InvariantCulture) });
        RefreshTotal();
    }

    [RelayCommand]
    private void CloseRecordModal() => IsRecordModalOpen = false;

    [RelayCommand]
    private void AddLineItem()
    {
        LineItems.Add(new RentalLineItemViewModel(this));
        RefreshTotal();
    }

    [RelayCommand]
    private void RemoveRentalItem(RentalLineItemViewModel? line)
    {
        // The last line is never removed, so a rental always has at least one line.
        if (line != null && LineItems.Count > 1 && LineItems.Remove(line))
            RefreshTotal();
    }

    [RelayCommand]
    private void NavigateToNewItem(RentalLineItemViewModel? line)
    {
        OpenAddItemModal();
        _lineAwaitingItem = line;
    }

    [RelayCommand]
    private void SaveRecord()
    {
        if (Data is not { } data)
            return;
        // The due date must be after the start, so the shortest rental runs from one day to the
        // next.
        RecordError = SelectedCustomer is null ? "Select a customer.".Translate()
            : StartDate is null || DueDate is null ? "Enter the start and due dates.".Translate()
            : DueDate.Value.Date <= StartDate.Value.Date ? "The due date must be after the start date.".Translate()
            : null;
        // Every line is checked even after a failure, so each one shows its own error at once.
        var linesOk = true;
        foreach (var line in LineItems)
        {
            // A missing item sets only the flag, with no message; otherwise the quantity is
            // checked before the free count.
            line.HasItemError = line.Item is null;
            line.ItemErrorMessage = line.Item is null ? null
                : line.QuantityValue < 1 ? "Enter how many.".Translate()
                : FreeError(data, line);
            linesOk &= !line.HasItemError && line.ItemErrorMessage is null;
        }
        if (RecordError != null || !linesOk)
            return;
        // Both dates are stored at midnight of the chosen day.
        var values = new RentalRecord
        {
            CustomerId = SelectedCustomer!.Id, StartDate = StartDate!.Value.Date, DueDate = DueDate!.Value.Date, Notes = Notes.Trim(),
            Items = LineItems.Select(l => new RentalLineItem { ItemId = l.Item!.Id, Quantity = l.QuantityValue }).ToList()
        };
        if (_editingRecord is { } record)
        {
            /// <summary>
            /// The return date and charge carry over, so editing a returned rental does not reopen
            /// it.
            /// </summary>
            var before = record.Clone();
            (values.Id, values.ReturnDate, values.Charge) = (record.Id, record.ReturnDate, record.Charge);
            CopyRecord(values, record);
            RecordChange($"Edit rental {record.Id}", () => CopyRecord(before, record), () => CopyRecord(values, record), Changed);
        }
        else
        {
            values.Id = new IdGenerator(data).NextRentalRecordId();
            AddRecord(data.RentalRecords, values, $"New rental {values.Id}", Changed);
        }
        IsRecordModalOpen = false;
    }

    /// <summary>Why a line asks for more units than are free on some day of the rental, or null when they are free.</summary>
    private string? FreeError(CompanyData data, RentalLineItemViewModel line)
    {
        // Sums every line of the same item, so lines of 2 and 3 against 4 free both fail, each
        // with the same message.
        var wanted = LineItems.Where(l => l.Item == line.Item).Sum(l => l.QuantityValue);
        // Checks from the start to the due date, passing the rental being edited, or null for a
        // new one.
        var (free, day) = RentalAvailability.LeastFree(line.Item!, data.RentalRecords, StartDate!.Value.Date, DueDate!.Value.Date, Today, _editingRecord);
        // For example, 5 wanted with a least-free count of 3 on some day, in a fleet of 6, reports
        // 3 of 6 free on that day.
        return free >= wanted ? null : "Only {0} of {1} free on {2}.".TranslateFormat(free, line.Item!.TotalQuantity, DateFormatService.Format(day));
    }

    private static void CopyRecord(RentalRecord from, RentalRecord to) =>
        (to.CustomerId, to.StartDate, to.DueDate, to.Notes, to.Items, to.ReturnDate, to.Charge) =
        (from.CustomerId, from.StartDate, from.DueDate, from.Notes, from.Clone().Items, from.ReturnDate, from.Charge);

    // ─── Return ──────────────────────────────────────────────────────────

    [ObservableProperty] private bool _isReturnModalOpen;
    [ObservableProperty] private string _returnTitle = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReturnChargeText))] private DateTimeOffset? _returnDate;

    /// <summary>
    /// The open rental being returned; ReturnCharge and ReturnChargeText read it.
    /// </summary>
    private RentalRecord? _returning;

    /// <summary>The charge for the days held until the return date.</summary>
    public decimal ReturnCharge => _returning is { } record && ReturnDate is { } date && Data is { } data ? ChargeFor(record, date.Date, data) : 0;

    /// <summary>
    /// Redrawn when ReturnDate changes; the singular wording is used when the days held come to 1.
    /// </summary>
    public string ReturnChargeText => _returning is null || ReturnDate is null ? ""
        : (_returning.DaysHeld(ReturnDate.Value.Date) == 1 ? "{0} day held: {1}" : "{0} days held: {1}").TranslateFormat(_returning.DaysHeld(ReturnDate.Value.Date), CurrencyInfo.FormatAmount(ReturnCharge, CurrencyService.CurrentCurrencyCode));

    /// <summary>What a rental costs when returned on <paramref name="returnDate"/>: each line's units at its item's rates.</summary>
    public static decimal ChargeFor(RentalRecord record, DateTime returnDate, CompanyData data) =>
        record.Items.Sum(line => (data.RentalItems.FirstOrDefault(i => i.Id == line.ItemId)?.Charge(record.DaysHeld(returnDate)) ?? 0) * line.Quantity);

    public void OpenReturnModal(string id)
    {
        // Only an open rental opens the modal; a rental already returned does nothing.
        if (Data?.RentalRecords.FirstOrDefault(r => r.Id == id && r.ReturnDate == null) is not { } record)
            return;
        _returning = record;
        ReturnTitle = "Return rental {0}".TranslateFormat(record.Id);
        ReturnDate = Today;
        // Raised by hand because ReturnDate may already equal today, in which case setting it
        // raises nothing, even though the rental being returned has changed.
        OnPropertyChanged(nameof(ReturnChargeText));
        IsReturnModalOpen = true;
    }

    [RelayCommand]
    private void CloseReturnModal() => IsReturnModalOpen = false;

    [RelayCommand]
    private void ConfirmReturn()
    {
        if (_returning is not { } record || ReturnDate is not { } date)
            return;
        // Computed once, so redo reapplies the same charge even if the item rates change later.
        var charge = ReturnCharge;
        void Return() => (record.ReturnDate, record.Charge) = (date.Date, charge);
        Return();
        // Undo clears the return date and sets the charge to 0, which makes the rental active
        // again; redo runs the same Return as the first apply.
        RecordChange($"Return rental {record.Id}", () => (record.ReturnDate, record.Charge) = (null, 0), Return, Changed);
        IsReturnModalOpen = false;
    }
}
