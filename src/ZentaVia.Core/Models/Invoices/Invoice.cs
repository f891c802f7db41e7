using System.Text.Json.Serialization;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Models.Invoices;

/// <summary>A bill sent to a customer; its id is its number.</summary>
public class Invoice
{
    public string Id { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public DateTime IssueDate { get; set; }
    public DateTime DueDate { get; set; }
    public List<LineItem> LineItems { get; set; } = [];

    /// <summary>The tax on the subtotal, in percent.</summary>
    public decimal TaxRate { get; set; }

    public string Notes { get; set; } = "";

    /// <summary>The stored state; <see cref="CurrentStatus"/> adds Overdue.</summary>
    public InvoiceStatus Status { get; set; } = InvoiceStatus.Draft;

    public List<InvoicePayment> Payments { get; set; } = [];
    public List<InvoiceHistoryEntry> History { get; set; } = [];

    /// <summary>The template it is drawn with; null takes the active one.</summary>
    public string? TemplateId { get; set; }

    /// <summary>The recurring invoice or quote it was made from, or null.</summary>
    public string? RecurringInvoiceId { get; set; }
    public string? QuoteId { get; set; }

    /// <summary>The revenue entry it was made for, or null.</summary>
    public string? RevenueId { get; set; }

    public decimal RefundedAmount { get; set; }
    public DateTime CreatedAt { get; set; }

    [JsonIgnore]
    public decimal Subtotal => LineItems.Sum(l => l.Total);

    [JsonIgnore]
    public decimal Tax => Math.Round(Subtotal * TaxRate / 100m, 2);

    [JsonIgnore]
    public decimal Total => Subtotal + Tax;

    [JsonIgnore]
    public decimal AmountPaid => Payments.Sum(p => p.Amount);

    [JsonIgnore]
    public decimal Balance => Total - AmountPaid;

    /// <summary>The status as of <paramref name="today"/>: an unpaid invoice past its due date is overdue.</summary>
    public InvoiceStatus CurrentStatus(DateTime today) =>
        Status is InvoiceStatus.Sent or InvoiceStatus.PartiallyPaid && DueDate.Date < today.Date
            ? InvoiceStatus.Overdue
            : Status;

    /// <summary>
    /// Entries are stamped with the local time of the call.
    /// </summary>
    public void AddHistory(string action, string details = "") =>
        History.Add(new InvoiceHistoryEntry { Date = DateTime.Now, Action = action, Details = details });

    /// <summary>A deep copy (lines, payments and history are copied too).</summary>
    public Invoice Clone()
    {
        var copy = (Invoice)MemberwiseClone();
        copy.LineItems = LineItems.Select(l => l.Clone()).ToList();
        copy.Payments = Payments.Select(p => p with { }).ToList();
        copy.History = History.Select(h => h with { }).ToList();
        return copy;
    }
}

public enum InvoiceStatus { Draft, Sent, PartiallyPaid, Paid, Overdue, Refunded }

public record InvoicePayment
{
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
}

public record InvoiceHistoryEntry
{
    public DateTime Date { get; set; }
    public string Action { get; set; } = "";
    public string Details { get; set; } = "";
}
