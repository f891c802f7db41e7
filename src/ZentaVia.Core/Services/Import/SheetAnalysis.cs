using System.Globalization;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ZentaVia.Core.Services.Import;

/// <summary>A field of a kind of record, with the column headings that name it.</summary>
public record ImportField(string Name, bool Required, params string[] Aliases);

/// <summary>A kind of record the company data takes from a spreadsheet, with words in a sheet name that point to it.</summary>
public record ImportTarget(string Name, string[] Hints, ImportField[] Fields)
{
    /// <summary>
    /// Several targets share headings (name, rate, full name), so Analyze picks the target by
    /// score. Within a target, fields listed earlier claim a column first.
    /// </summary>
    public static readonly ImportTarget[] All =
    [
        new("Customers", ["customer", "client"],
        [
            new("Name", true, "customer", "customer name", "name", "full name", "display name", "client"),
            new("Email", false, "email", "e-mail", "email address"), new("Phone", false, "phone", "phone numbers", "telephone", "mobile"),
            new("Address", false, "billing address", "address", "street"),
        ]),
        new("Suppliers", ["supplier", "vendor"],
        [
            new("Name", true, "supplier", "vendor", "supplier name", "vendor name", "name", "company"),
            new("ContactPerson", false, "contact", "contact name", "full name"), new("Email", false, "email", "e-mail"),
            new("Phone", false, "phone", "phone numbers", "telephone"), new("Country", false, "country"), new("PaymentTerms", false, "terms", "payment terms"),
        ]),
        new("Employees", ["employee", "staff", "payroll"],
        [
            new("Name", true, "employee", "employee name", "name", "full name"), new("Position", false, "position", "job title", "title", "role"),
            new("PayRate", false, "pay rate", "hourly rate", "rate", "salary", "wage"), new("Province", false, "province", "state"),
        ]),
        new("Products", ["product", "item", "service", "inventory"],
        [
            new("Name", true, "product", "item", "product/service", "product/service name", "item name", "name"), new("Sku", false, "sku", "item code", "code"),
            new("ItemType", false, "type", "item type"), new("Description", false, "description", "sales description"),
            new("UnitPrice", false, "sales price", "price", "unit price", "rate"), new("CostPrice", false, "cost", "purchase cost", "cost price"),
        ]),
        new("Invoices", ["invoice"],
        [
            new("Date", true, "date", "invoice date", "txn date"), new("Customer", true, "customer", "name", "customer name"),
            new("Number", false, "num", "no", "number", "invoice no", "invoice number"), new("DueDate", false, "due date"),
            new("Amount", true, "amount", "open balance", "total", "balance"),
        ]),
        new("Revenue", ["sales", "revenue", "income"],
        [
            new("Date", true, "date", "transaction date", "txn date"), new("Customer", false, "customer", "name", "customer name"),
            new("Description", false, "product/service", "product", "memo/description", "description", "memo", "item"),
            new("Quantity", false, "qty", "quantity"), new("UnitPrice", false, "sales price", "rate", "unit price", "price"),
            new("Amount", true, "amount", "total"),
        ]),
        new("Expenses", ["expense", "purchase", "bill", "spending"],
        [
            new("Date", true, "date", "transaction date", "txn date"), new("Payee", false, "vendor", "payee", "supplier", "name"),
            new("Description", false, "memo/description", "description", "memo"), new("Category", false, "account", "category", "expense account"),
            new("Amount", true, "amount", "total"),
        ]),
    ];

    /// <summary>
    /// Throws for a name not in All.
    /// </summary>
    public static ImportTarget Named(string name) => All.First(t => t.Name == name);
}

public enum ImportTier { Direct, Ai, Unsupported }

/// <summary>One column of a sheet placed on a field, with how sure the placing is.</summary>
public record ColumnMapping(string SourceColumn, int Column, string TargetField, string Confidence);

/// <summary>A sheet as read: its name and its rows of cell text.</summary>
public record RawSheet(string Name, List<string[]> Rows);

/// <summary>
/// What a sheet holds: the kind of record it maps to, how (direct column mapping or the AI tier), with what
/// confidence, its header and data rows (title, group, subtotal and total rows left out), the columns placed on fields,
/// the source columns no field takes and the fields no column fills (they take defaults).
/// </summary>
public class SheetAnalysis
{
    public string SheetName { get; init; } = "";
    public ImportTarget? Target { get; init; }
    public ImportTier Tier { get; init; }
    public string Confidence { get; init; } = "Low";
    public string Reason { get; init; } = "";
    public string[] Headers { get; init; } = [];
    public List<string[]> Rows { get; init; } = [];
    public List<ColumnMapping> Mappings { get; init; } = [];
    public List<string> UnmappedColumns { get; init; } = [];
    public List<string> MissingFields { get; init; } = [];

    /// <summary>The group heading above each row (a report grouped by customer or vendor names it only there), or null.</summary>
    public List<string?> Groups { get; init; } = [];

    /// <summary>The rows as field values, through the column mapping; a party no column gives comes from the row's group heading.</summary>
    public List<Dictionary<string, string>> MappedRows() => Rows.Select((r, i) =>
    {
        // Empty cells, and columns past the end of a short row, give no value. Each field has at
        // most one mapping, so the keys are unique.
        var values = Mappings.Where(m => m.Column < r.Length && r[m.Column].Length > 0).ToDictionary(m => m.TargetField, m => r[m.Column]);
        // Only a Customer or Payee field takes the group, and TryAdd keeps any value a column
        // already gave.
        if (Groups.ElementAtOrDefault(i) is { } group && Target?.Fields.FirstOrDefault(f => f.Name is "Customer" or "Payee") is { } party)
            values.TryAdd(party.Name, group);
        return values;
    }).ToList();
}

/// <summary>Reads .xlsx and .csv files into sheets, and works out what each sheet holds.</summary>
public static class SpreadsheetAnalyzer
{
    public static readonly string[] Extensions = [".xlsx", ".csv"];

    /// <summary>The sheets of a workbook (a .csv file is one sheet named after the file).</summary>
    public static List<RawSheet> Read(string path)
    {
        // The extension check ignores case.
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
            return [new RawSheet(Path.GetFileNameWithoutExtension(path), CsvRecords(path).Select(ParseCsvLine).ToList())];
        using var workbook = new XLWorkbook(path);
        return workbook.Worksheets.Select(ws =>
        {
            var used = ws.RangeUsed();
            // Rows start at row 1 even when the used range starts lower. Every row spans columns 1
            // to the last used one, so all rows have the same length and a column index means the
            // same column in each.
            var rows = used == null ? [] : ws.Rows(1, used.LastRow().RowNumber()).Select(r =>
                Enumerable.Range(1, used.LastColumn().ColumnNumber()).Select(c => CellText(r.Cell(c))).ToArray()).ToList();
            return new RawSheet(ws.Name, rows);
        }).ToList();
    }

    /// <summary>
    /// Dates come out as yyyy-MM-dd and numbers in invariant form without grouping, forms that
    /// ImportWriter.Date and ImportWriter.Money read.
    /// </summary>
    private static string CellText(IXLCell cell) =>
        cell.DataType == XLDataType.DateTime ? cell.GetDateTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : cell.DataType == XLDataType.Number ? cell.GetDouble().ToString(CultureInfo.InvariantCulture)
        : cell.GetFormattedString().Trim();

    /// <summary>The file's records: a line break inside a quoted cell (an address, a memo) stays in the cell.</summary>
    private static IEnumerable<string> CsvRecords(string path)
    {
        string? record = null;
        foreach (var line in File.ReadLines(path))
        {
            // Lines are rejoined with \n, whatever line break the file used.
            record = record == null ? line : record + "\n" + line;
            // An even count of quotes means every quoted cell is closed; an escaped "" adds two
            // and keeps the count even.
            if (record.Count(c => c == '"') % 2 == 0)
            {
                yield return record;
                record = null;
            }
        }
        // An unclosed quote at the end of the file makes the rest one record.
        if (record != null)
            yield return record;
    }

    private static string[] ParseCsvLine(string line)
    {
        var cells = new List<string>();
        var cell = new System.Text.StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // A doubled quote inside a quoted cell is one literal quote.
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
            else if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted) { cells.Add(cell.ToString().Trim()); cell.Clear(); }
            else cell.Append(c);
        }
        // This adds the last cell; a trailing comma gives an empty last cell. Cells are trimmed,
        // so spaces at the ends inside quotes are lost too.
        cells.Add(cell.ToString().Trim());
        return cells.ToArray();
    }

    /// <summary>
    /// Text is lowercased, keeping only a–z, digits and '/': "E-mail Address" becomes
    /// "emailaddress", and "Product/Service" becomes "product/service".
    /// </summary>
    private static string Normal(string text) => Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9/]", "");

    /// <summary>"High" when the heading is a name of the field, "Medium" when it holds one, else null.</summary>
    private static string? Match(string heading, ImportField field)
    {
        var h = Normal(heading);
        if (h.Length == 0)
            return null;
        if (field.Aliases.Any(a => Normal(a) == h))
            return "High";
        // Only aliases of four or more characters match inside a heading, so "no", "num", "qty"
        // and "sku" match only exactly. "Customer ID" holds "customer" and is Medium.
        return field.Aliases.Any(a => Normal(a).Length >= 4 && h.Contains(Normal(a))) ? "Medium" : null;
    }

    /// <summary>Places columns on the target's fields: exact headings first, then headings that hold a field's name.</summary>
    private static List<ColumnMapping> MapColumns(string[] headers, ImportTarget target)
    {
        var mappings = new List<ColumnMapping>();
        // All High matches are placed before any Medium one, so an exact heading anywhere beats a
        // partial one to its left. A column serves one field, and a field takes one column: the
        // leftmost at that level.
        foreach (var level in new[] { "High", "Medium" })
            foreach (var field in target.Fields.Where(f => mappings.All(m => m.TargetField != f.Name)))
                for (var c = 0; c < headers.Length; c++)
                    if (mappings.All(m => m.Column != c) && Match(headers[c], field) == level)
                    {
                        mappings.Add(new ColumnMapping(headers[c], c, field.Name, level));
                        break;
                    }
        // Mappings go back into sheet order.
        return mappings.OrderBy(m => m.Column).ToList();
    }

    private static bool IsDataRow(string[] row)
    {
        // A data row has at least two filled cells and no cell that starts with Total or Subtotal.
        var filled = row.Where(c => c.Length > 0).ToList();
        return filled.Count >= 2 && !filled.Any(c => c.StartsWith("Total", StringComparison.OrdinalIgnoreCase) || c.StartsWith("Subtotal", StringComparison.OrdinalIgnoreCase));
    }

    public static SheetAnalysis Analyze(RawSheet sheet)
    {
        // The header is the row among the first ones whose cells name the most fields (report titles above it name none).
        var candidates = sheet.Rows.Take(20).Select((r, i) => (Row: r, Index: i,
            Score: r.Count(c => ImportTarget.All.Any(t => t.Fields.Any(f => Match(c, f) != null))))).ToList();
        // The score counts cells that match any field of any target, within the first 20 rows;
        // ties go to the earlier row.
        var header = candidates.Where(c => c.Score > 0).OrderByDescending(c => c.Score).ThenBy(c => c.Index).FirstOrDefault();
        // When no row names a field, the first row with two filled cells is the header. The
        // default tuple's Row is null when none is found.
        if (header.Row == null)
            header = candidates.FirstOrDefault(c => c.Row.Count(x => x.Length > 0) >= 2);
        if (header.Row == null)
            return Unsupported(sheet, "The sheet has no table to import.");
        var headers = header.Row;
        var rows = new List<string[]>();
        var groups = new List<string?>();
        string? group = null;
        foreach (var row in sheet.Rows.Skip(header.Index + 1))
        {
            // A row with one filled cell that does not start with Total becomes the group heading
            // for the data rows under it, until the next such row. Other rows (blank, totals) are
            // dropped and leave the group as it is.
            if (IsDataRow(row))
            {
                rows.Add(row);
                // Groups stays parallel to rows, with one entry per data row.
                groups.Add(group);
            }
            else if (row.Count(c => c.Length > 0) == 1 && row.First(c => c.Length > 0) is var heading && !heading.StartsWith("Total", StringComparison.OrdinalIgnoreCase))
                group = heading;
        }
        if (rows.Count == 0)
            return Unsupported(sheet, "The sheet has no rows to import.");

        var name = sheet.Name.ToLowerInvariant();
        var scored = ImportTarget.All.Select(t =>
        {
            var map = MapColumns(headers, t);
            // A hint word in the sheet name adds 2 to the score; hints are lowercase to match the
            // name.
            var hinted = t.Hints.Any(name.Contains);
            return (Target: t, Map: map, Hinted: hinted, Complete: t.Fields.Where(f => f.Required).All(f => map.Any(m => m.TargetField == f.Name)),
                Score: map.Count + (hinted ? 2 : 0));
        }).ToList();
        // A target with every required field mapped wins directly. OrderByDescending is stable, so
        // a tie goes to the target listed first in ImportTarget.All.
        var direct = scored.Where(s => s.Complete).OrderByDescending(s => s.Score).FirstOrDefault();
        // Otherwise the best partial match goes to the AI tier. A score of 0 means no column
        // matched and the name held no hint.
        var best = direct.Target != null ? direct : scored.Where(s => s.Score > 0).OrderByDescending(s => s.Score).FirstOrDefault();
        if (best.Target == null)
            return Unsupported(sheet, "No column matches a kind of record ZentaVia imports.");
        // This is the share of the target's fields that are mapped: 2 of Customers' 4 fields is
        // 0.5, which is Medium unless the sheet name hints at the target.
        var fraction = (double)best.Map.Count / best.Target.Fields.Length;
        var missing = best.Target.Fields.Where(f => best.Map.All(m => m.TargetField != f.Name)).Select(f => f.Name).ToList();
        // The AI tier leaves the mapping, unmapped and missing lists empty.
        return new SheetAnalysis
        {
            SheetName = sheet.Name, Target = best.Target, Headers = headers, Rows = rows, Groups = groups,
            Tier = direct.Target != null ? ImportTier.Direct : ImportTier.Ai,
            Confidence = direct.Target != null ? (fraction >= 0.6 || best.Hinted ? "High" : fraction >= 0.35 ? "Medium" : "Low") : best.Hinted ? "Medium" : "Low",
            Reason = direct.Target != null ? "" : $"The columns do not name the fields {best.Target.Name} need ({string.Join(", ", best.Target.Fields.Where(f => f.Required && missing.Contains(f.Name)).Select(f => f.Name))}); the AI service reads the rows instead.",
            Mappings = direct.Target != null ? best.Map : [],
            UnmappedColumns = direct.Target != null ? headers.Where((h, i) => h.Length > 0 && best.Map.All(m => m.Column != i)).ToList() : [],
            MissingFields = direct.Target != null ? missing : [],
        };
    }

    /// <summary>
    /// An unsupported analysis has no target, headers or rows.
    /// </summary>
    private static SheetAnalysis Unsupported(RawSheet sheet, string reason) =>
        new() { SheetName = sheet.Name, Tier = ImportTier.Unsupported, Reason = reason };
}
