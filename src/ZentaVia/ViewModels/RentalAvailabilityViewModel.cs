/*
 * Computes one rental item's availability for the modal from the company's rental records. Open
 * picks the item and resets the month and quantity, and Refresh rebuilds every shown value from
 * scratch. Refresh runs again on each quantity edit, month step and RentalsChanged event from the
 * records modals, so nothing is kept between calls. Every free count comes from
 * RentalAvailability.Free with today passed as the reference day. The calendar colours each day by
 * comparing that count with the quantity asked.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Rentals;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One rental of the item that is out or reserved.</summary>
public record ActiveRentalDisplay(string Id, string CustomerName, string QuantityText, string DatesText, string Status);

/// <summary>One day of the availability calendar: how many units are free, and its colour by the quantity asked.</summary>
public record AvailabilityDayDisplay(int Day, bool IsInMonth, bool IsToday, int Free, string Tone)
{
    /// <summary>
    /// Cells outside the shown month stay blank but still fill the grid.
    /// </summary>
    public string DayText => IsInMonth ? Day.ToString(CultureInfo.InvariantCulture) : "";

    public string FreeText => IsInMonth ? "{0} free".TranslateFormat(Free) : "";
}

/// <summary>
/// The availability modal of a rental item: how many are needed, when that many are free, the free and on-rent counts
/// today, the rentals that are out or reserved, and a month calendar of each day's free units, all from the rentals.
/// </summary>
public partial class RentalAvailabilityViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _itemName = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string _quantityText = "1";
    [ObservableProperty] private int _totalFleetCount;
    [ObservableProperty] private bool _isQuantityOverFleet;
    [ObservableProperty] private bool _hasAvailability;
    [ObservableProperty] private string _nextAvailableText = "";
    [ObservableProperty] private string _nextAvailableDetail = "";
    [ObservableProperty] private int _freeNowCount;
    [ObservableProperty] private int _onRentCount;
    [ObservableProperty] private IReadOnlyList<ActiveRentalDisplay> _activeRentals = [];
    [ObservableProperty] private string _monthTitle = "";
    [ObservableProperty] private IReadOnlyList<AvailabilityDayDisplay> _calendarDays = [];
    [ObservableProperty] private string _availableLegendText = "";

    /// <summary>
    /// Null until Open finds the item; Refresh does nothing while it is null.
    /// </summary>
    private RentalItem? _item;
    /// <summary>
    /// Always the first day of a month: Open and GoToToday build day 1, and AddMonths on day 1
    /// stays on day 1.
    /// </summary>
    private DateTime _month;

    public bool HasActiveRentals => ActiveRentals.Count > 0;

    partial void OnActiveRentalsChanged(IReadOnlyList<ActiveRentalDisplay> value) => OnPropertyChanged(nameof(HasActiveRentals));

    /// <summary>
    /// Refreshes on any rental change once an item has been opened, whether or not the modal is
    /// open.
    /// </summary>
    public RentalAvailabilityViewModel() => App.RentalRecordsModalsViewModel.RentalsChanged += (_, _) => Refresh();

    private static DateTime Today => DateTime.Today;

    /// <summary>
    /// Text that does not parse, or is below one, counts as 1: "0" and "abc" give 1, while "5"
    /// gives 5.
    /// </summary>
    private int Quantity => int.TryParse(QuantityText, out var n) ? Math.Max(1, n) : 1;

    public void Open(string itemId)
    {
        // An unknown Id clears the previous item and returns without opening.
        _item = App.CompanyManager.CompanyData?.RentalItems.FirstOrDefault(i => i.Id == itemId);
        if (_item is null)
            return;
        _month = new DateTime(Today.Year, Today.Month, 1);
        // If the text was not already "1", this change also runs Refresh through
        // OnQuantityTextChanged before the explicit call below.
        QuantityText = "1";
        Refresh();
        IsOpen = true;
    }

    partial void OnQuantityTextChanged(string value) => Refresh();

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void DecrementQuantity() => QuantityText = Math.Max(1, Quantity - 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// No upper bound; a quantity above the fleet sets IsQuantityOverFleet and skips the search for
    /// a next free day.
    /// </summary>
    [RelayCommand]
    private void IncrementQuantity() => QuantityText = (Quantity + 1).ToString(CultureInfo.InvariantCulture);

    [RelayCommand]
    private void PreviousMonth() => GoTo(_month.AddMonths(-1));

    [RelayCommand]
    private void GoToToday() => GoTo(new DateTime(Today.Year, Today.Month, 1));

    [RelayCommand]
    private void NextMonth() => GoTo(_month.AddMonths(1));

    [RelayCommand]
    private void ReturnRental(ActiveRentalDisplay? rental)
    {
        if (rental != null)
            App.RentalRecordsModalsViewModel.OpenReturnModal(rental.Id);
    }

    [RelayCommand]
    private void EditRental(ActiveRentalDisplay? rental)
    {
        if (rental != null)
            App.RentalRecordsModalsViewModel.OpenEditRecordModal(rental.Id);
    }

    private void GoTo(DateTime month)
    {
        _month = month;
        Refresh();
    }

    private void Refresh()
    {
        if (_item is not { } item || App.CompanyManager.CompanyData is not { } data)
            return;
        var records = data.RentalRecords;
        var quantity = Quantity;
        var currency = CurrencyService.CurrentCurrencyCode;
        ItemName = item.Name;
        Subtitle = "{0} in fleet · {1} per day".TranslateFormat(item.TotalQuantity, Core.Models.Common.CurrencyInfo.FormatAmount(item.DailyRate, currency));
        TotalFleetCount = item.TotalQuantity;
        IsQuantityOverFleet = quantity > item.TotalQuantity;
        // Both today's counts use today as the day asked and as the reference day.
        FreeNowCount = RentalAvailability.Free(item, records, Today, Today);
        OnRentCount = RentalAvailability.OnRent(records, item.Id, Today, Today);

        // The first day from today, within a year, with enough units free.
        var next = IsQuantityOverFleet ? null
            : Enumerable.Range(0, 366).Select(d => Today.AddDays(d)).Cast<DateTime?>().FirstOrDefault(d => RentalAvailability.Free(item, records, d!.Value, Today) >= quantity);
        // The range tries today plus the next 365 days; a quantity over the fleet skips the
        // search, so next stays null.
        HasAvailability = next != null;
        NextAvailableText = next is not { } day ? "—" : day == Today ? "Today".Translate() : DateFormatService.Format(day);
        // Three cases: the free count on the day found, the fleet size when the asked quantity is
        // over it, or no day found within the year.
        NextAvailableDetail = next is { } from ? "{0} of {1} free on that day".TranslateFormat(RentalAvailability.Free(item, records, from, Today), item.TotalQuantity)
            : IsQuantityOverFleet ? "The fleet holds only {0}.".TranslateFormat(item.TotalQuantity)
            : "Not that many free within a year.".Translate();

        // A rental is active while it has no ReturnDate and holds this item; its quantity sums
        // every line of this item, so lines of 2 and 1 show "3 ×". A missing customer shows an
        // empty name.
        ActiveRentals = records.Where(r => r.ReturnDate == null && r.Items.Any(i => i.ItemId == item.Id)).OrderBy(r => r.StartDate)
            .Select(r => new ActiveRentalDisplay(r.Id, data.Customers.FirstOrDefault(c => c.Id == r.CustomerId)?.Name ?? "",
                "{0} × {1}".TranslateFormat(r.Items.Where(i => i.ItemId == item.Id).Sum(i => i.Quantity), item.Name),
                $"{DateFormatService.Format(r.StartDate)} – {DateFormatService.Format(r.DueDate)}", r.StatusOn(Today).Translate()))
            .ToList();

        // The invariant culture gives English month names, whatever the UI language.
        MonthTitle = _month.ToString("MMMM yyyy", CultureInfo.InvariantCulture);
        AvailableLegendText = "{0}+ free".TranslateFormat(quantity);
        // Backs up to the Sunday on or before day 1, since DayOfWeek counts Sunday as 0; a month
        // starting on a Wednesday (3) starts the grid 3 days earlier. Forty-two cells make six
        // weeks, which always covers a whole month.
        var first = _month.AddDays(-(int)_month.DayOfWeek);
        CalendarDays = Enumerable.Range(0, 42).Select(i => first.AddDays(i)).Select(day =>
        {
            var free = RentalAvailability.Free(item, records, day, Today);
            // With quantity 3: 4 free gives Success, 2 free gives Warning, and 0 gives Error.
            var tone = free >= quantity ? "Success" : free > 0 ? "Warning" : "Error";
            return new AvailabilityDayDisplay(day.Day, day.Month == _month.Month, day == Today, free, tone);
        }).ToList();
    }
}
