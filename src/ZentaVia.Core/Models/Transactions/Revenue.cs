using System.Text.Json.Serialization;

namespace ZentaVia.Core.Models.Transactions;

/// <summary>Money the company earned: a sale to a customer.</summary>
public class Revenue
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string CustomerId { get; set; } = "";
    public string Description { get; set; } = "";
    public List<LineItem> LineItems { get; set; } = [];

    /// <summary>The currency the revenue was entered in.</summary>
    public string OriginalCurrency { get; set; } = "USD";

    public decimal Shipping { get; set; }
    public decimal Tax { get; set; }
    public decimal Discount { get; set; }

    /// <summary>The receipt kept for this sale (<see cref="Receipt.Id"/>), or null.</summary>
    public string? ReceiptId { get; set; }

    /// <summary>The invoice made for this sale, or null.</summary>
    public string? InvoiceId { get; set; }

    /// <summary>The recurring schedule that made this entry, or null when entered by hand.</summary>
    public string? RecurringScheduleId { get; set; }

    /// <summary>Made by a schedule and not accepted yet.</summary>
    public bool IsPendingAcceptance { get; set; }

    public bool IsLostDamaged { get; set; }
    public bool IsReturned { get; set; }

    /// <summary>Closed books (a finished year) can't be edited.</summary>
    public bool IsLocked { get; set; }

    /// <summary>Counted in the books: accepted and not returned.</summary>
    [JsonIgnore]
    public bool IsCounted => !IsPendingAcceptance && !IsReturned;

    /// <summary>
    /// Worked out from the line items on every read, so it is not saved.
    /// </summary>
    [JsonIgnore]
    public decimal Subtotal => LineItems.Sum(l => l.Total);

    /// <summary>
    /// The discount comes off last: a subtotal of 100, shipping 10, tax 13 and discount 5 give 118.
    /// </summary>
    [JsonIgnore]
    public decimal Total => Subtotal + Shipping + Tax - Discount;

    public Revenue Clone()
    {
        // MemberwiseClone shares the LineItems list between the copy and the original.
        var copy = (Revenue)MemberwiseClone();
        // Cloned items, so editing the copy's lines leaves the original's unchanged.
        copy.LineItems = LineItems.Select(l => l.Clone()).ToList();
        return copy;
    }
}
