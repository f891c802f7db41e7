using ZentaVia.Core.Enums;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Models.Invoices;

/// <summary>An invoice made again on a schedule: a draft is generated on each <see cref="NextDate"/>.</summary>
public class RecurringInvoice
{
    public string Id { get; set; } = "";

    /// <summary>What it is for, shown as the row's header.</summary>
    public string Name { get; set; } = "";

    public string CustomerId { get; set; } = "";
    public List<LineItem> LineItems { get; set; } = [];
    public decimal TaxRate { get; set; }
    public RecurrenceFrequency Frequency { get; set; } = RecurrenceFrequency.Monthly;
    public DateTime NextDate { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>Days from issue to due date of each generated invoice.</summary>
    public int PaymentTermsDays { get; set; } = 30;

    public bool IsPaused { get; set; }

    /// <summary>The last invoice generated, or null.</summary>
    public string? LastInvoiceId { get; set; }

    /// <summary>
    /// AddMonths clamps to the month's last day. Example: monthly from Jan 31 gives Feb 28, and
    /// advancing that gives Mar 28, so the day drifts when each result is fed back. Monthly and any
    /// unlisted value add one month.
    /// </summary>
    public DateTime Advance(DateTime date) => Frequency switch
    {
        RecurrenceFrequency.Weekly => date.AddDays(7),
        RecurrenceFrequency.Quarterly => date.AddMonths(3),
        RecurrenceFrequency.Yearly => date.AddYears(1),
        _ => date.AddMonths(1)
    };
}
