namespace ZentaVia.Core.Models.Invoices;

/// <summary>How invoices look: colours and logo. One template is active and draws new invoices.</summary>
public class InvoiceTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The colours are hex "#RRGGBB" strings.
    /// </summary>
    public string HeaderColor { get; set; } = "#2563EB";
    public string AccentColor { get; set; } = "#DBEAFE";
    public string TextColor { get; set; } = "#111827";
    public string SecondaryColor { get; set; } = "#6B7280";

    /// <summary>A logo image (PNG or JPG) as base64; null uses the company's logo.</summary>
    public string? Logo { get; set; }

    public bool IsActive { get; set; }

    /// <summary>
    /// A shallow copy is enough, because every property is a string or bool.
    /// </summary>
    public InvoiceTemplate Clone() => (InvoiceTemplate)MemberwiseClone();
}
