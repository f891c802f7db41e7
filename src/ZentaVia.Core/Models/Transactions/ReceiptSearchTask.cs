namespace ZentaVia.Core.Models.Transactions;

/// <summary>A search of the user's mailbox for one expense's receipt, and what it found.</summary>
public class ReceiptSearchTask
{
    /// <summary>
    /// The Expense.Id of the expense whose receipt is being searched for.
    /// </summary>
    public string ExpenseId { get; set; } = "";
    public DateTime CreatedAt { get; set; }

    /// <summary>"Searching", "Found" or "Not found".</summary>
    public string Status { get; set; } = "Searching";

    /// <summary>The e-mail the receipt was found in: its sender and subject.</summary>
    public string? FoundIn { get; set; }

    /// <summary>The attachment saved as the expense's receipt.</summary>
    public string? ReceiptPath { get; set; }
}
