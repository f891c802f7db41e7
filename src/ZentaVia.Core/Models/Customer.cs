/*
 * Holds a customer's contact details and status.
 */
namespace ZentaVia.Core.Models;

/// <summary>Someone the company sells to.</summary>
public class Customer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";

    /// <summary>"Active" or "Inactive".</summary>
    public string Status { get; set; } = "Active";

    /// <summary>
    /// Shallow copy; every field is a string, so editing the copy leaves the original unchanged.
    /// </summary>
    public Customer Clone() => (Customer)MemberwiseClone();
}
