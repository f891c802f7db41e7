namespace ZentaVia.Core.Models.Transactions;

/// <summary>A receipt file kept with the company: what it says, and the expense or revenue it belongs to.</summary>
public class Receipt
{
    /// <summary>
    /// How a Revenue points to this receipt through its ReceiptId.
    /// </summary>
    public string Id { get; set; } = "";

    /// <summary>The file's name as the user gave it.</summary>
    public string FileName { get; set; } = "";

    /// <summary>The stored copy, relative to the folder of the company file.</summary>
    public string FilePath { get; set; } = "";

    public DateTime Date { get; set; }
    public string Supplier { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }

    /// <summary>"Expense" or "Revenue".</summary>
    public string TransactionType { get; set; } = "Expense";

    /// <summary>The expense or revenue this receipt is for, or null.</summary>
    public string? TransactionId { get; set; }

    /// <summary>"Receipt", "Statement", "Invoice" or "Credit Note".</summary>
    public string DocumentType { get; set; } = "Receipt";

    /// <summary>Read by the receipt scanner rather than typed in.</summary>
    public bool IsAiScanned { get; set; }

    /// <summary>
    /// A shallow copy is enough: every member is a string or a value type, so the copy stays
    /// separate from the original.
    /// </summary>
    public Receipt Clone() => (Receipt)MemberwiseClone();
}
