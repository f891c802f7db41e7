namespace ZentaVia.Core.Models.Reports;

/// <summary>
/// The type of report a template produces and a document was worked out for.
/// </summary>
public enum ReportType { IncomeStatement, BalanceSheet, CashFlowStatement, GeneralLedger, TaxSummary }

public enum ReportPageSize { Letter, A4 }

public enum ReportOrientation { Portrait, Landscape }

/// <summary>A saved report set-up: which report, which date range and how its pages look.</summary>
public class ReportTemplate
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new template starts as an income statement, the enum's first member.
    /// </summary>
    public ReportType Type { get; set; }

    /// <summary>The date-range preset's name ("This year", ...); "Custom range" uses <see cref="From"/> and <see cref="To"/>.</summary>
    public string DateRange { get; set; } = "";
    /// <summary>
    /// Both may stay null when a preset range is chosen.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    /// <summary>
    /// A new template gets Letter and Portrait, the first members of their enums.
    /// </summary>
    public ReportPageSize PageSize { get; set; }
    public ReportOrientation Orientation { get; set; }
    /// <summary>
    /// On for a new template; switching it off is a per-template choice.
    /// </summary>
    public bool IncludeChart { get; set; } = true;
}

/// <summary>
/// How a line is drawn: Heading and Total rows stand out from Normal ones.
/// </summary>
public enum LineStyle { Normal, Heading, Total }

/// <summary>A column of a report: its header, its share of the page width, and whether it holds amounts.</summary>
public record ReportColumn(string Header, float Width, bool IsAmount);

/// <summary>One row of a report: a text per column.</summary>
public record ReportLine(string[] Cells, LineStyle Style = LineStyle.Normal);

/// <summary>A bar chart drawn under a report's lines.</summary>
public record ReportChart(string Title, IReadOnlyList<(string Label, decimal Value)> Bars);

/// <summary>A report worked out for a period, ready to be drawn.</summary>
public record ReportDocument(ReportType Type, string Title, string Company, string Period, IReadOnlyList<ReportColumn> Columns,
    IReadOnlyList<ReportLine> Lines, ReportChart? Chart);
