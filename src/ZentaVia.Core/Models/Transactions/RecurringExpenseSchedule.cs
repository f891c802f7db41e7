using ZentaVia.Core.Enums;

namespace ZentaVia.Core.Models.Transactions;

/// <summary>An expense that comes back on a schedule: each due date makes a copy of <see cref="Template"/> to accept or deny.</summary>
public class RecurringExpenseSchedule
{
    public string Id { get; set; } = "";
    /// <summary>
    /// New schedules repeat monthly; Occurrence also falls back to monthly for any frequency it
    /// doesn't name.
    /// </summary>
    public RecurrenceFrequency Frequency { get; set; } = RecurrenceFrequency.Monthly;
    /// <summary>
    /// Every due date is counted from here, not from the one before it, so a start on the 31st
    /// gives the 28th or 29th in February and the 31st again in March.
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>The last day an expense may fall on, or null for no end.</summary>
    public DateTime? EndDate { get; set; }

    /// <summary>How many due dates, from the start, have made their expense.</summary>
    public int MadeCount { get; set; }

    /// <summary>
    /// Copied for each due date.
    /// </summary>
    public Expense Template { get; set; } = new();

    /// <summary>The n-th due date (0 is the start).</summary>
    public DateTime Occurrence(int n) => Frequency switch
    {
        RecurrenceFrequency.Weekly => StartDate.AddDays(7 * n),
        RecurrenceFrequency.Quarterly => StartDate.AddMonths(3 * n),
        RecurrenceFrequency.Yearly => StartDate.AddYears(n),
        _ => StartDate.AddMonths(n),
    };
}
