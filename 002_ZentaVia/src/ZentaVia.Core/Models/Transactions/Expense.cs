namespace ZentaVia.Core.Models.Transactions;

/// <summary>Money the company spent.</summary>
public class Expense
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";

    /// <summary>The currency the expense was entered in.</summary>
    public string OriginalCurrency { get; set; } = "USD";

    /// <summary>The amount before tax.</summary>
    public decimal Amount { get; set; }

    public decimal Tax { get; set; }
}
