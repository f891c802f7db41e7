/*
 * Reads a statement file into bank lines by its extension. CSV text and the first Excel sheet
 * become rows of strings that FromRows turns into lines, while PDF pages go to FromPdf. Both paths
 * share ParseDate and ParseAmount, so a cell counts as a date or an amount by the same rules
 * whatever the format. Read then stamps each line with the file's name as its bank, and throws
 * when nothing was found.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using UglyToad.PdfPig;
using ZentaVia.Core.Models.BankMatching;

namespace ZentaVia.Core.Services;

/// <summary>
/// Reads the transaction lines of a bank statement (CSV, Excel or PDF): finds the date, description and amount
/// columns and skips every row that is not a transaction (headers, balances, blank rows).
/// </summary>
public static partial class BankStatementImporter
{
    public static List<BankStatementLine> Read(string path)
    {
        // "march.csv" gives "march" as the bank of every line.
        var bank = Path.GetFileNameWithoutExtension(path);
        var lines = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".csv" => FromRows(ReadCsv(File.ReadAllText(path))),
            ".xlsx" => FromRows(ReadWorkbook(path)),
            ".pdf" => FromPdf(path),
            _ => throw new InvalidDataException("A bank statement has to be a CSV, Excel (.xlsx) or PDF file.")
        };
        // An empty result throws, so a caller never gets an empty list back.
        if (lines.Count == 0)
            throw new InvalidDataException("No transaction lines were found in the statement.");
        lines.ForEach(l => l.Bank = bank);
        return lines;
    }

    /// <summary>
    /// Quotes switch comma and line-break handling off and on, and a doubled quote inside quotes
    /// adds one quote: "a ""b""" reads as a "b".
    /// </summary>
    public static List<string[]> ReadCsv(string text)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted && c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                cell.Append(text[++i]);
            else if (c == '"')
                quoted = !quoted;
            else if (!quoted && c == ',')
            {
                row.Add(cell.ToString());
                cell.Clear();
            }
            else if (!quoted && c is '\n' or '\r')
            {
                // A \r\n pair ends one row, not two. A blank line yields a row with one empty
                // cell, which later finds no date and is skipped.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                row.Add(cell.ToString());
                cell.Clear();
                rows.Add([.. row]);
                row.Clear();
            }
            else
                cell.Append(c);
        }
        // Keeps a last row that has no line break after it. A trailing break leaves both empty, so
        // no extra row is added.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add([.. row]);
        }
        return rows;
    }

    private static List<string[]> ReadWorkbook(string path)
    {
        using var workbook = new XLWorkbook(path);
        var used = workbook.Worksheet(1).RangeUsed();
        if (used == null)
            return [];
        // Dates are written as yyyy-MM-dd and numbers in invariant form, so ParseDate and
        // ParseAmount read them the same in any culture.
        return used.Rows().Select(r => r.Cells().Select(c => c.Value.IsDateTime
                ? c.Value.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : c.Value.IsNumber ? c.Value.GetNumber().ToString(CultureInfo.InvariantCulture) : c.Value.ToString()).ToArray())
            .ToList();
    }

    /// <summary>
    /// Picks the columns from a header row (date, description, amount or debit/credit) or, with no header, from
    /// what the rows hold; then keeps each row with a date and an amount.
    /// </summary>
    public static List<BankStatementLine> FromRows(List<string[]> rows)
    {
        // Case-insensitive substring test, so "Posting Date" counts as a date header. The first
        // matching cell wins.
        int Find(string[] header, params string[] names) =>
            Array.FindIndex(header, h => names.Any(n => h.Trim().Contains(n, StringComparison.OrdinalIgnoreCase)));

        // The first row naming both a date and an amount, debit or credit is taken as the header.
        var headerIndex = rows.FindIndex(r => Find(r, "date") >= 0 && Find(r, "amount", "debit", "credit") >= 0);
        int date, description, amount, debit = -1, credit = -1;
        if (headerIndex >= 0)
        {
            var header = rows[headerIndex];
            date = Find(header, "date");
            description = Find(header, "description", "details", "memo", "payee", "narrative", "name");
            amount = Find(header, "amount");
            if (amount < 0)
            {
                debit = Find(header, "debit", "withdrawal");
                credit = Find(header, "credit", "deposit");
            }
        }
        else
        {
            // With no header, each column is judged by its contents.
            var width = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
            int Count(int col, Func<string, bool> test) => rows.Count(r => col < r.Length && test(r[col]));
            // The column with the most parseable dates wins, and the earliest column wins a tie.
            // No columns gives -1.
            date = Enumerable.Range(0, width).DefaultIfEmpty(-1).MaxBy(c => Count(c, s => ParseDate(s) != null));
            // Integer division: with 10 rows, at least 6 must parse as amounts.
            amount = Enumerable.Range(0, width).FirstOrDefault(c => c != date && Count(c, s => ParseAmount(s) != null) > rows.Count / 2, -1);
            // Of the columns left, the one with the most text in total becomes the description.
            description = Enumerable.Range(0, width).Where(c => c != date && c != amount).DefaultIfEmpty(-1)
                .MaxBy(c => rows.Sum(r => c >= 0 && c < r.Length ? r[c].Length : 0));
        }

        string Cell(string[] row, int col) => col >= 0 && col < row.Length ? row[col] : "";
        var lines = new List<BankStatementLine>();
        // With no header the index is -1, so every row is read.
        foreach (var row in rows.Skip(headerIndex + 1))
        {
            // Credit less debit: a blank credit and a debit of 25.00 gives -25.00.
            var value = amount >= 0 ? ParseAmount(Cell(row, amount)) : (ParseAmount(Cell(row, credit)) ?? 0) - (ParseAmount(Cell(row, debit)) ?? 0);
            // In debit/credit layouts a net of zero is dropped. A zero in a single amount column
            // is kept.
            if (ParseDate(Cell(row, date)) is { } day && value is { } money && (amount >= 0 || money != 0))
                lines.Add(new BankStatementLine { Date = day, Description = Cell(row, description).Trim(), Amount = money });
        }
        return lines;
    }

    /// <summary>A PDF statement: each text line that starts with a date and holds an amount is a transaction.</summary>
    private static List<BankStatementLine> FromPdf(string path)
    {
        using var document = PdfDocument.Open(path);
        var lines = new List<BankStatementLine>();
        foreach (var page in document.GetPages())
        {
            // Words sharing a rounded baseline form a text line. PDF y grows upward, so descending
            // order reads lines top to bottom.
            var textLines = page.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key).Select(g => g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text).ToArray());
            foreach (var words in textLines)
            {
                // Tries the first three, two, then one words as a date, longest first. It gives 0
                // when none parse.
                var dateWords = Enumerable.Range(1, Math.Min(3, words.Length)).Reverse()
                    .FirstOrDefault(n => ParseDate(string.Join(' ', words.Take(n))) != null);
                // The amount is the first money-shaped word at or after the end of the date.
                var amountAt = Array.FindIndex(words, dateWords, w => MoneyPattern().IsMatch(w));
                // At least one word must lie between the date and the amount to become the
                // description.
                if (dateWords > 0 && amountAt > dateWords)
                    lines.Add(new BankStatementLine
                    {
                        Date = ParseDate(string.Join(' ', words.Take(dateWords)))!.Value,
                        Description = string.Join(' ', words[dateWords..amountAt]),
                        Amount = ParseAmount(words[amountAt])!.Value
                    });
            }
        }
        return lines;
    }

    /// <summary>
    /// Text with no digit is turned down before parsing.
    /// </summary>
    public static DateTime? ParseDate(string text) =>
        Regex.IsMatch(text, @"\d") && DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.Date : null;

    /// <summary>An amount such as <c>-1,234.50</c>, <c>$12.00</c> or <c>(12.00)</c> (negative).</summary>
    public static decimal? ParseAmount(string text)
    {
        // "(1,234.50) USD" loses its comma, space and trailing code to become "(1234.50)", which
        // the parentheses make -1234.50.
        var clean = Regex.Replace(text.Trim(), @"[$€£\s,]|[A-Z]{3}$", "");
        var negative = clean.StartsWith('(') && clean.EndsWith(')');
        return decimal.TryParse(clean.Trim('(', ')'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
            ? negative ? -value : value
            : null;
    }

    /// <summary>
    /// Exactly two decimals are needed, so bare whole numbers in a PDF line aren't taken as
    /// amounts.
    /// </summary>
    [GeneratedRegex(@"^\(?-?[$€£]?[\d,]*\d\.\d{2}\)?$")]
    private static partial Regex MoneyPattern();
}
