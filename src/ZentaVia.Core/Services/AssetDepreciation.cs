using ZentaVia.Core.Models.Assets;

namespace ZentaVia.Core.Services;

/// <summary>
/// An asset's depreciation by calendar year, in its own currency. Straight line takes (cost − end value) / life
/// a year; declining balance takes the rate on the book value at the start of each year; both are charged a
/// twelfth at each month's end, counting the month it was bought and not the month it left. An asset that
/// follows CRA (<see cref="FixedAsset.FollowsCca"/>) is instead charged once at each year's end, with its
/// first-year rule in the year it was bought and nothing in the year it left. Depreciation taken before
/// <see cref="FixedAsset.TrackedFrom"/> comes off the cost and the charges start that year; the book value
/// never goes below the end value, and land never depreciates. Every figure below comes from one list of
/// running totals, so a schedule row always equals <see cref="Between"/> and <see cref="BookValueAsOf"/> for its year.
/// </summary>
public static class AssetDepreciation
{
    /// <summary>One calendar year of the schedule.</summary>
    public sealed record DepreciationYear(int Year, decimal Amount, decimal BookValueAfter);

    /// <summary>
    /// The years from the first charged one until nothing is left to charge. Declining balance never gets
    /// there, so its list stops before the first later year that would charge under 1% of the cost.
    /// </summary>
    public static IEnumerable<DepreciationYear> Schedule(FixedAsset asset)
    {
        // before is the running total at the end of the last year reported; last is the total at
        // the latest charge date.
        decimal before = 0, last = 0;
        int year = 0, rows = 0;

        // One pass over the running totals; the end marker closes the last year.
        foreach (var (end, total) in RunningTotals(asset).Append((DateTime.MaxValue, 0)))
        {
            // The year has changed, or the end marker (year 9999) has arrived: close the previous
            // year using the last total it reached.
            if (end.Year != year && year != 0)
            {
                decimal amount = last - before;
                // A year with nothing charged ends the list. rows++ lets the first row through
                // whatever its size; from the second row on, declining balance stops below 1% of
                // cost (under 100 on a cost of 10,000).
                if (amount == 0 || (rows++ > 0 && asset.Method == DepreciationMethod.DecliningBalance && amount < asset.Cost / 100))
                {
                    yield break;
                }

                // The book value after the year: cost, less prior depreciation, less everything
                // charged by the year's last charge date.
                yield return new DepreciationYear(year, amount, asset.Cost - asset.PriorDepreciation - last);
                before = last;
            }

            year = end.Year;
            last = total;
        }
    }

    /// <summary>The charge for a whole first year (before any part-year cut): the "… a year" figure.</summary>
    public static decimal FirstYear(FixedAsset asset) =>
        Round(Math.Min(Math.Max(0, Room(asset)), YearCharge(asset, Start(asset).Year, asset.Cost - asset.PriorDepreciation)));

    /// <summary>Depreciation charged from <paramref name="from"/> to <paramref name="to"/>, both days included.</summary>
    public static decimal Between(FixedAsset asset, DateTime from, DateTime to) =>
        ChargedBy(asset, to) - ChargedBy(asset, from.Date.AddDays(-1));

    /// <summary>Cost, less prior depreciation, less everything charged up to and including that day.</summary>
    public static decimal BookValueAsOf(FixedAsset asset, DateTime date) =>
        asset.Cost - asset.PriorDepreciation - ChargedBy(asset, date);

    /// <summary>The book value on the day it left (today when it has not).</summary>
    public static decimal BookValueAtDisposal(FixedAsset asset) => BookValueAsOf(asset, asset.DisposedDate ?? DateTime.Today);

    /// <summary>Bought on or before that day and not gone by then (it is no longer held on the day it leaves).</summary>
    public static bool IsHeldOn(FixedAsset asset, DateTime date) =>
        asset.PurchaseDate.Date <= date.Date && (asset.DisposedDate is not { } gone || date.Date < gone.Date);

    /// <summary>
    /// Charge dates come in order, so TakeWhile stops at the first one after the day. This also
    /// keeps the endless declining-balance sequence finite. A day before the first charge gives 0.
    /// </summary>
    private static decimal ChargedBy(FixedAsset asset, DateTime date) =>
        RunningTotals(asset).TakeWhile(t => t.End <= date.Date).Select(t => t.Total).LastOrDefault();

    /// <summary>Each charge date with everything charged up to it, rounded to cents. Endless for declining balance.</summary>
    private static IEnumerable<(DateTime End, decimal Total)> RunningTotals(FixedAsset asset)
    {
        // Assets under CCA are charged once, on 31 December; all others at every month end.
        bool yearly = asset.FollowsCca;
        // done is the running total before rounding; charge is the amount for each date in the
        // current year.
        decimal room = Room(asset), done = 0, charge = 0;
        int year = 0;
        DateTime start = Start(asset);
        // Stops once the room is used up, or at the first charge date on or after the day the
        // asset left, so the month it left is not charged.
        for (var end = yearly ? new DateTime(start.Year, 12, 31) : MonthEnd(start);
             done < room && (asset.DisposedDate is not { } gone || end < gone.Date);
             end = yearly ? end.AddYears(1) : MonthEnd(end.AddDays(1)))
        {
            // The charge is set once per year from the book value at that year's start, so
            // declining balance stays flat across the year's twelve months.
            if (end.Year != year)
            {
                year = end.Year;
                // Straight line on a cost of 12,000, an end value of 0 and a 5-year life gives
                // 2,400 a year, or 200 a month. At 20% on a book value of 10,000, it gives 2,000 a
                // year, or 166.666… a month.
                charge = YearCharge(asset, year, asset.Cost - asset.PriorDepreciation - done) / (yearly ? 1 : 12);
                // A zero charge (land, no life, no rate, or nothing left in the book value) ends
                // the totals.
                if (charge <= 0)
                {
                    yield break;
                }
            }

            // The last charge is cut back to the room, so the book value never goes below the end
            // value.
            done = Math.Min(room, done + charge);
            // Only the running total is rounded, never a single charge, so rounding doesn't pile
            // up: 166.67, 333.33, 500.00 and on to exactly 2,000.00 after twelve months.
            yield return (end, Round(done));
        }
    }

    /// <summary>A full year's charge on the book value at the start of that year.</summary>
    private static decimal YearCharge(FixedAsset asset, int year, decimal bookValue) =>
        asset.Type == AssetType.Land ? 0
        : asset.Method == DepreciationMethod.StraightLine
            ? asset.UsefulLifeYears is decimal life and > 0 ? (asset.Cost - asset.EndValue) / life : 0
            : (asset.RatePercent ?? 0) / 100 * bookValue
              * (asset.FollowsCca && year == asset.PurchaseDate.Year ? asset.FirstYearFactor!.Value : 1);

    /// <summary>What is left to depreciate once tracking starts.</summary>
    private static decimal Room(FixedAsset asset) => asset.Cost - asset.PriorDepreciation - asset.EndValue;

    /// <summary>
    /// A null TrackedFrom compares false, so the purchase date is used.
    /// </summary>
    private static DateTime Start(FixedAsset asset) =>
        asset.TrackedFrom > asset.PurchaseDate ? asset.TrackedFrom.Value.Date : asset.PurchaseDate.Date;

    /// <summary>
    /// The last day of the given day's month: any day of February in a leap year gives the 29th.
    /// </summary>
    private static DateTime MonthEnd(DateTime day) => new DateTime(day.Year, day.Month, 1).AddMonths(1).AddDays(-1);

    /// <summary>
    /// Away from zero, so 0.005 becomes 0.01, where banker's rounding would give 0.00.
    /// </summary>
    private static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);
}
