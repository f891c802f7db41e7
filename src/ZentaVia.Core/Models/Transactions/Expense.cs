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

    /// <summary>
    /// Kept apart from Amount, so Total can add it: Amount 100 and Tax 13 give a Total of 113.
    /// </summary>
    public decimal Tax { get; set; }

    /// <summary>Who was paid (a supplier's name, or anyone).</summary>
    public string Payee { get; set; } = "";

    /// <summary>The supplier paid, when the payee is one of the company's suppliers.</summary>
    public string? SupplierId { get; set; }

    /// <summary>One of <see cref="ExpenseCategories.All"/>.</summary>
    public string Category { get; set; } = "";

    public string PaymentMethod { get; set; } = "";

    public string Notes { get; set; } = "";

    /// <summary>What was bought; <see cref="Amount"/> is their sum.</summary>
    public List<LineItem> LineItems { get; set; } = [];

    /// <summary>The receipt file attached to the expense, or null.</summary>
    public string? ReceiptPath { get; set; }

    /// <summary>The recurring schedule that made this expense, or null.</summary>
    public string? RecurringScheduleId { get; set; }

    /// <summary>Made by a recurring schedule and not yet accepted by the user.</summary>
    public bool IsPendingAcceptance { get; set; }

    /// <summary>Checked against the bank balance and confirmed.</summary>
    public bool IsConfirmed { get; set; }

    /// <summary>What was bought was lost or damaged.</summary>
    public bool IsLostDamaged { get; set; }

    /// <summary>What was bought was returned to the supplier.</summary>
    public bool IsReturned { get; set; }

    /// <summary>
    /// Worked out on every read, so it follows any change to Amount or Tax.
    /// </summary>
    public decimal Total => Amount + Tax;

    /// <summary>Counted in the books: accepted and not returned.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsCounted => !IsPendingAcceptance && !IsReturned;

    public Expense Clone()
    {
        // MemberwiseClone shares the LineItems list between the copy and the original.
        var copy = (Expense)MemberwiseClone();
        // A new list of cloned items, so editing the copy's lines leaves the original's unchanged.
        copy.LineItems = LineItems.Select(l => l.Clone()).ToList();
        return copy;
    }
}

/// <summary>The categories an expense is filed under.</summary>
public static class ExpenseCategories
{
    /// <summary>
    /// The category name itself is stored on each expense, so renaming an entry here leaves older
    /// expenses under the old name.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        "Advertising", "Bank Fees", "Equipment", "Insurance", "Inventory", "Meals", "Office Supplies", "Professional Services",
        "Rent", "Shipping", "Software", "Travel", "Utilities", "Other"
    ];

    /// <summary>
    /// The choices for Expense.PaymentMethod, which is also stored as text.
    /// </summary>
    public static IReadOnlyList<string> PaymentMethods { get; } = ["Cash", "Credit Card", "Debit Card", "Bank Transfer", "Cheque", "Other"];
}
