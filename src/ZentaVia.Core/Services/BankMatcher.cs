using ZentaVia.Core.Data;
using ZentaVia.Core.Models.BankMatching;

namespace ZentaVia.Core.Services;

/// <summary>Matches bank statement lines to the records of the books.</summary>
public static class BankMatcher
{
    /// <summary>How many days apart a bank line and a book record may be for the record to be suggested.</summary>
    public const int SuggestionWindowDays = 7;

    /// <summary>Every record of the books a bank line can match, signed as on a statement.</summary>
    public static List<BookRecord> BookRecords(CompanyData data)
    {
        // Expenses leave the account, so their total is negated. Pending ones are not in the books
        // yet.
        var records = data.Expenses.Where(e => !e.IsPendingAcceptance).Select(e => new BookRecord
        {
            Id = "Expense:" + e.Id, Date = e.Date, Description = e.Description == "" ? e.Payee : e.Description, Amount = -e.Total
        }).ToList();
        // Revenue for an invoice came in as the invoice's payments, which are records of their own.
        records.AddRange(data.Revenues.Where(r => !r.IsPendingAcceptance && r.InvoiceId == null).Select(r => new BookRecord
        {
            Id = "Revenue:" + r.Id, Date = r.Date, Description = r.Description, Amount = r.Total
        }));
        // Ids count payments by their position in the invoice's list, so a saved match relies on
        // that order staying the same.
        records.AddRange(data.Invoices.SelectMany(i => i.Payments.Select((p, n) => new BookRecord
        {
            Id = $"InvoicePayment:{i.Id}#{n}", Date = p.Date, Description = $"Payment of {i.Id}", Amount = p.Amount
        })));
        // A record always counts itself, so a count above one means another record shares its
        // date, amount and description.
        foreach (var record in records)
            record.IsPossibleDuplicate = records.Count(r => r.Date == record.Date && r.Amount == record.Amount && r.Description == record.Description) > 1;
        return records;
    }

    /// <summary>
    /// For each unmatched line, in date order, the free record of the same amount nearest in date within the window.
    /// A record is suggested for one line only.
    /// </summary>
    public static Dictionary<BankStatementLine, BookRecord> Suggest(IReadOnlyList<BankStatementLine> lines, IEnumerable<BookRecord> records)
    {
        // A record matched to any line, whatever that line's status, is never suggested again.
        var free = records.Where(r => lines.All(l => l.MatchedRecordId != r.Id)).ToList();
        var suggestions = new Dictionary<BankStatementLine, BookRecord>();
        // Earlier lines choose first: when two lines could take the same record, the earlier one
        // gets it.
        foreach (var line in lines.Where(l => l.Status == BankLineStatus.Unmatched).OrderBy(l => l.Date))
        {
            // Amounts must be exactly equal, sign included; among equally near records, MinBy
            // keeps the first.
            var best = free.Where(r => r.Amount == line.Amount && Math.Abs((r.Date - line.Date).TotalDays) <= SuggestionWindowDays)
                .MinBy(r => Math.Abs((r.Date - line.Date).TotalDays));
            if (best == null)
                continue;
            suggestions[line] = best;
            // Removed so that no later line is offered the same record.
            free.Remove(best);
        }
        return suggestions;
    }

    /// <summary>What the matched lines and their records differ by, each match counted as a positive amount.</summary>
    public static decimal Difference(IEnumerable<BankStatementLine> lines, IEnumerable<BookRecord> records) =>
        lines.Where(l => l.Status == BankLineStatus.Matched)
            .Sum(l => records.FirstOrDefault(r => r.Id == l.MatchedRecordId) is { } r ? Math.Abs(l.Amount - r.Amount) : 0);

    /// <summary>A line with the same date, amount and description is already among the lines.</summary>
    public static bool IsDuplicate(BankStatementLine line, IEnumerable<BankStatementLine> existing) =>
        existing.Any(l => l.Date == line.Date && l.Amount == line.Amount && l.Description == line.Description);
}
