namespace ZentaVia.Core.Models.Rentals;

/// <summary>Something the company rents out: a fleet of identical units with its rates.</summary>
public class RentalItem
{
    public const string Available = "Available";
    public const string InMaintenance = "In Maintenance";

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>How many units the fleet holds.</summary>
    public int TotalQuantity { get; set; } = 1;

    public decimal DailyRate { get; set; }
    public decimal WeeklyRate { get; set; }
    public decimal MonthlyRate { get; set; }
    public decimal SecurityDeposit { get; set; }

    /// <summary><see cref="Available"/> or <see cref="InMaintenance"/>.</summary>
    public string Status { get; set; } = Available;

    public RentalItem Clone() => (RentalItem)MemberwiseClone();

    /// <summary>
    /// The charge for one unit held <paramref name="days"/> days: whole months at the monthly rate, then whole weeks at
    /// the weekly rate, the rest at the daily rate (a period with no rate set is charged by the shorter ones).
    /// </summary>
    public decimal Charge(int days)
    {
        // A month counts as 30 days, and the division is whole-number. Example: 40 days at 500 a
        // month, 150 a week and 30 a day gives 1 month, 1 week and 3 days, for 740. Without a
        // weekly rate it would be 500 + 10 × 30 = 800.
        var months = MonthlyRate > 0 ? days / 30 : 0;
        var rest = days - months * 30;
        var weeks = WeeklyRate > 0 ? rest / 7 : 0;
        return months * MonthlyRate + weeks * WeeklyRate + (rest - weeks * 7) * DailyRate;
    }
}

/// <summary>One item of a rental: which item and how many units.</summary>
public class RentalLineItem
{
    public string ItemId { get; set; } = "";
    public int Quantity { get; set; } = 1;
}

/// <summary>A rental: a customer holds some units from the start date until they are returned.</summary>
public class RentalRecord
{
    public string Id { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public List<RentalLineItem> Items { get; set; } = [];
    public DateTime StartDate { get; set; }

    /// <summary>The day the units are due back.</summary>
    public DateTime DueDate { get; set; }

    /// <summary>The day the units came back, or null while they are out.</summary>
    public DateTime? ReturnDate { get; set; }

    /// <summary>What was charged on return.</summary>
    public decimal Charge { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>Returned, Reserved (not started yet), Overdue (past its due day) or Active.</summary>
    public string StatusOn(DateTime today) =>
        ReturnDate != null ? "Returned" : StartDate.Date > today.Date ? "Reserved" : DueDate.Date <= today.Date ? "Overdue" : "Active";

    /// <summary>
    /// Whether the units are out on <paramref name="day"/>: from the start day up to the day before they came back;
    /// while not back, up to the day before the due day, or through today when overdue.
    /// </summary>
    public bool Holds(DateTime day, DateTime today) =>
        day.Date >= StartDate.Date && day.Date < (ReturnDate?.Date ?? (DueDate.Date > today.Date ? DueDate.Date : today.Date.AddDays(1)));

    /// <summary>The days charged when returned on <paramref name="returnDate"/>: at least one.</summary>
    public int DaysHeld(DateTime returnDate) => Math.Max(1, (returnDate.Date - StartDate.Date).Days);

    public RentalRecord Clone()
    {
        var copy = (RentalRecord)MemberwiseClone();
        // Line items are rebuilt, so editing the copy's items leaves the original alone.
        copy.Items = Items.Select(i => new RentalLineItem { ItemId = i.ItemId, Quantity = i.Quantity }).ToList();
        return copy;
    }
}

/// <summary>How many units of an item are out and free on a day, from the company's rentals.</summary>
public static class RentalAvailability
{
    /// <summary>
    /// The record passed as except is compared by reference and left out, so a rental being changed
    /// is not counted against itself.
    /// </summary>
    public static int OnRent(IEnumerable<RentalRecord> records, string itemId, DateTime day, DateTime today, RentalRecord? except = null) =>
        records.Where(r => r != except && r.Holds(day, today)).SelectMany(r => r.Items).Where(i => i.ItemId == itemId).Sum(i => i.Quantity);

    /// <summary>
    /// Clamped at 0, so more units out than the fleet holds shows 0 rather than a negative number.
    /// </summary>
    public static int Free(RentalItem item, IEnumerable<RentalRecord> records, DateTime day, DateTime today, RentalRecord? except = null) =>
        Math.Max(0, item.TotalQuantity - OnRent(records, item.Id, day, today, except));

    /// <summary>The fewest units free on any day from <paramref name="from"/> up to the day before <paramref name="to"/> (at least the first day).</summary>
    public static (int Free, DateTime Day) LeastFree(RentalItem item, IEnumerable<RentalRecord> records, DateTime from, DateTime to, DateTime today, RentalRecord? except = null)
    {
        // Enumerated once here instead of once per day in the loop.
        var list = records.ToList();
        var least = (Free: int.MaxValue, Day: from.Date);
        // The first condition makes sure from is always checked, even when to is on or before it.
        // Example: from the 1st to the 4th checks the 1st, 2nd and 3rd. On a tie, the earliest day
        // is kept.
        for (var day = from.Date; day == from.Date || day < to.Date; day = day.AddDays(1))
        {
            var free = Free(item, list, day, today, except);
            if (free < least.Free)
                least = (free, day);
        }
        return least;
    }
}
