using System.Text.Json.Serialization;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Models.Quotes;

/// <summary>A price offered to a customer, valid until <see cref="ExpiryDate"/>; once accepted it can become an invoice.</summary>
public class Quote
{
    public string Id { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public DateTime Date { get; set; }
    public DateTime ExpiryDate { get; set; }
    public List<LineItem> LineItems { get; set; } = [];

    /// <summary>The tax on the subtotal, in percent.</summary>
    public decimal TaxRate { get; set; }

    public string Notes { get; set; } = "";
    public QuoteStatus Status { get; set; } = QuoteStatus.Draft;

    /// <summary>The invoice it was converted to, or null.</summary>
    public string? ConvertedInvoiceId { get; set; }

    public DateTime CreatedAt { get; set; }

    [JsonIgnore]
    public decimal Subtotal => LineItems.Sum(l => l.Total);

    [JsonIgnore]
    public decimal Total => Subtotal + Math.Round(Subtotal * TaxRate / 100m, 2);

    /// <summary>The status as of <paramref name="today"/>: an open quote past its expiry date has expired.</summary>
    public QuoteStatus CurrentStatus(DateTime today) =>
        Status is QuoteStatus.Draft or QuoteStatus.Sent && ExpiryDate.Date < today.Date ? QuoteStatus.Expired : Status;

    public Quote Clone()
    {
        var copy = (Quote)MemberwiseClone();
        // Line items are the only members that need copying; the rest are strings, dates, numbers
        // and enums.
        copy.LineItems = LineItems.Select(l => l.Clone()).ToList();
        return copy;
    }
}

public enum QuoteStatus { Draft, Sent, Accepted, Declined, Expired }
