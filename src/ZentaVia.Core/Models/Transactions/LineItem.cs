using System.Text.Json.Serialization;

namespace ZentaVia.Core.Models.Transactions;

/// <summary>One line of a sale or purchase document: what, how many, at what price.</summary>
public class LineItem
{
    /// <summary>The product sold, or null for a free-text line.</summary>
    public string? ProductId { get; set; }

    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to one, so a line that only has a price totals that price.
    /// </summary>
    public decimal Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Not saved, since it is worked out again on every read: 3 at 2.50 gives 7.50.
    /// </summary>
    [JsonIgnore]
    public decimal Total => Quantity * UnitPrice;

    public LineItem Clone() => (LineItem)MemberwiseClone();
}
