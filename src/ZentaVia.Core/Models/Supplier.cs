namespace ZentaVia.Core.Models;

/// <summary>Someone the company buys from.</summary>
public class Supplier
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string ContactPerson { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Country { get; set; } = "";
    public string PaymentTerms { get; set; } = "";

    /// <summary>The logo image (PNG or JPG) as base64, or null.</summary>
    public string? Logo { get; set; }

    /// <summary>
    /// A shallow copy is enough: every member is a string, so setting a field on the copy leaves
    /// the original as it was.
    /// </summary>
    public Supplier Clone() => (Supplier)MemberwiseClone();
}
