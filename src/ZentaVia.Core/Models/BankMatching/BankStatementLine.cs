namespace ZentaVia.Core.Models.BankMatching;

/// <summary>
/// Unmatched is the zero value, so a line whose status is never set counts as unmatched.
/// </summary>
public enum BankLineStatus
{
    Unmatched,
    Matched,
    Ignored
}

/// <summary>One line of an imported bank statement.</summary>
public class BankStatementLine
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string Description { get; set; } = "";

    /// <summary>Money in is positive, money out negative.</summary>
    public decimal Amount { get; set; }

    /// <summary>The statement file the line came from.</summary>
    public string Bank { get; set; } = "";

    public BankLineStatus Status { get; set; }

    /// <summary>The book record the line is matched to (see <see cref="BookRecord.Id"/>).</summary>
    public string? MatchedRecordId { get; set; }

    /// <summary>A line with the same date, amount and description was already imported.</summary>
    public bool IsPossibleDuplicate { get; set; }
}

/// <summary>A record of the books that a bank line can match: an expense, a revenue or an invoice payment.</summary>
public class BookRecord
{
    /// <summary>The kind and the record's id, e.g. <c>Expense:EXP-001</c>.</summary>
    public string Id { get; init; } = "";
    /// <summary>
    /// Values are fixed once the record is built. Only IsPossibleDuplicate can change later.
    /// </summary>
    public DateTime Date { get; init; }
    public string Description { get; init; } = "";

    /// <summary>Money in is positive, money out negative, as on the bank statement.</summary>
    public decimal Amount { get; init; }

    /// <summary>Another record has the same date, amount and description.</summary>
    public bool IsPossibleDuplicate { get; set; }
}

/// <summary>A book record as a row of the "Missing from statement" list.</summary>
public record BookRecordRef(BookRecord Transaction);
