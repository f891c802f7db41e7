/*
 * Defines the catalog of widgets and how each one computes its content from a DashboardRange. A
 * definition's Compute reads only the range, which filters counted expenses and revenues to the
 * dates From to To and groups figures by month. Content comes back as a WidgetContent holding a
 * figure, labels with series, or headers with rows, and helper methods build the grouped charts
 * and the five-row tables. Saved layouts refer to widgets by Id, and Find resolves that Id back to
 * a definition.
 */
using Avalonia.Media;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels.Dashboard;

public enum WidgetKind { StatCard, Chart, Table, Other }

/// <summary>What a widget shows: a figure, a chart (labels and one or more series) or a table.</summary>
public record WidgetContent(string? Value = null, string[]? Labels = null, (string Name, double[] Values)[]? Series = null,
    string[]? Headers = null, List<string[]>? Rows = null)
{
    /// <summary>
    /// Content is empty only when there is no figure, every series value is zero (or there are no
    /// series), and there are no table rows.
    /// </summary>
    public bool IsEmpty => Value == null && (Series == null || Series.All(s => s.Values.All(v => v == 0))) && Rows is not { Count: > 0 };
}

/// <summary>One entry of the widget catalog and how its content is computed from the company's records.</summary>
public record WidgetDefinition(string Id, string Name, string Description, WidgetKind Kind, string IconData, Func<DashboardRange, WidgetContent> Compute)
{
    /// <summary>
    /// Parsed once, when the definition is created, so every widget of this kind shares the same
    /// geometry.
    /// </summary>
    public Geometry Icon { get; } = Geometry.Parse(IconData);

    /// <summary>
    /// Stat cards take one of the row's four columns; all other kinds take two.
    /// </summary>
    public int DefaultSize => Kind == WidgetKind.StatCard ? 1 : 2;
}

/// <summary>The company's records for the dashboard's date range.</summary>
public record DashboardRange(CompanyData Data, DateTime From, DateTime To)
{
    private string Currency => Data.Settings.Localization.Currency;

    public string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, Currency);

    /// <summary>
    /// From and To are midnight dates, so comparing date.Date makes the whole To day count.
    /// </summary>
    private bool In(DateTime date) => date.Date >= From && date.Date <= To;

    /// <summary>
    /// Only records marked as counted and dated in the range take part; revenues are filtered the
    /// same way.
    /// </summary>
    public IEnumerable<Core.Models.Transactions.Expense> Expenses => Data.Expenses.Where(e => e.IsCounted && In(e.Date));

    public IEnumerable<Core.Models.Transactions.Revenue> Revenues => Data.Revenues.Where(r => r.IsCounted && In(r.Date));

    /// <summary>
    /// Invoices count by issue date and have no counted flag to check.
    /// </summary>
    public bool HasData => Expenses.Any() || Revenues.Any() || Data.Invoices.Any(i => In(i.IssueDate));

    /// <summary>
    /// An unknown customer id gives an empty name, so revenue from such customers is grouped under
    /// an empty label.
    /// </summary>
    public string CustomerName(string id) => Data.Customers.FirstOrDefault(c => c.Id == id)?.Name ?? "";

    /// <summary>The first day of each month in the range (at most the last 12).</summary>
    public DateTime[] Months
    {
        get
        {
            var months = new List<DateTime>();
            // Walks month starts from From's month up to To. For example, From in mid-March and To
            // in May give the first days of March, April and May.
            for (var m = new DateTime(From.Year, From.Month, 1); m <= To; m = m.AddMonths(1))
                months.Add(m);
            // Longer ranges such as All Time keep only the 12 most recent months, so charts never
            // show more than 12 points.
            return months.TakeLast(12).ToArray();
        }
    }

    /// <summary>
    /// Each month re-scans the records and sums those in the same year and month. The records
    /// passed in are already range-filtered, so the first month only sums days on or after From.
    /// </summary>
    public double[] ByMonth<T>(IEnumerable<T> records, Func<T, DateTime> date, Func<T, decimal> amount) =>
        Months.Select(m => (double)records.Where(r => date(r).Year == m.Year && date(r).Month == m.Month).Sum(amount)).ToArray();

    /// <summary>
    /// Status is judged as of today and is not limited to the date range.
    /// </summary>
    public IEnumerable<Invoice> Outstanding => Data.Invoices.Where(i =>
        i.CurrentStatus(DateTime.Today) is InvoiceStatus.Sent or InvoiceStatus.PartiallyPaid or InvoiceStatus.Overdue);
}

/// <summary>Every widget the catalog offers, and the layout a new dashboard starts with.</summary>
public static class DashboardWidgets
{
    private const string MoneyIcon = "M11.8 10.9c-2.27-.59-3-1.2-3-2.15 0-1.09 1.01-1.85 2.7-1.85 1.78 0 2.44.85 2.5 2.1h2.21c-.07-1.72-1.12-3.3-3.21-3.81V3h-3v2.16c-1.94.42-3.5 1.68-3.5 3.61 0 2.31 1.91 3.46 4.7 4.13 2.5.6 3 1.48 3 2.41 0 .69-.49 1.79-2.7 1.79-2.06 0-2.87-.92-2.98-2.1h-2.2c.12 2.19 1.76 3.42 3.68 3.83V21h3v-2.15c1.95-.37 3.5-1.5 3.5-3.55 0-2.84-2.43-3.81-4.7-4.4z";
    private const string ChartIcon = "M5 9.2h3V19H5zM10.6 5h2.8v14h-2.8zm5.6 8H19v6h-2.8z";
    private const string TableIcon = "M3 3h18v18H3V3zm2 4v4h6V7H5zm8 0v4h6V7h-6zm-8 6v4h6v-4H5zm8 0v4h6v-4h-6z";
    private const string PeopleIcon = "M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z";
    private const string BoxIcon = "M20 6h-4V4c0-1.1-.9-2-2-2h-4c-1.1 0-2 .9-2 2v2H4c-1.1 0-2 .9-2 2v11c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2zm-6 0h-4V4h4v2z";

    /// <summary>
    /// Each Id is what saved layouts store and what Find matches on. Profit Over Time subtracts the
    /// two monthly series pairwise, so 500 revenue and 200 expenses in a month give 300. A blank
    /// expense category is grouped as Uncategorized, and an expense with no description shows its
    /// payee. Recent and overdue invoices draw on all invoices regardless of the range. Days
    /// overdue count whole days from the due date to today.
    /// </summary>
    public static IReadOnlyList<WidgetDefinition> All { get; } =
    [
        new("total-revenue", "Total Revenue", "Revenue recorded in the date range", WidgetKind.StatCard, MoneyIcon,
            r => new(r.Money(r.Revenues.Sum(x => x.Total)))),
        new("total-expenses", "Total Expenses", "Expenses recorded in the date range", WidgetKind.StatCard, MoneyIcon,
            r => new(r.Money(r.Expenses.Sum(x => x.Total)))),
        new("net-profit", "Net Profit", "Revenue less expenses in the date range", WidgetKind.StatCard, MoneyIcon,
            r => new(r.Money(r.Revenues.Sum(x => x.Total) - r.Expenses.Sum(x => x.Total)))),
        new("outstanding-invoices", "Outstanding Invoices", "What customers still owe on sent invoices", WidgetKind.StatCard, MoneyIcon,
            r => new(r.Money(r.Outstanding.Sum(i => i.Balance)))),
        new("customers", "Customers", "Number of active customers", WidgetKind.StatCard, PeopleIcon,
            r => new(r.Data.Customers.Count(c => c.Status == "Active").ToString())),
        new("low-stock", "Low Stock Items", "Products at or below their reorder point", WidgetKind.StatCard, BoxIcon,
            r => new(r.Data.Products.Count(p => p.IsStocked && p.ReorderPoint > 0 && p.Stock.Sum(s => s.Quantity) <= p.ReorderPoint).ToString())),

        new("revenue-vs-expenses", "Revenue vs Expenses", "Monthly revenue and expenses side by side", WidgetKind.Chart, ChartIcon,
            r => new(Labels: MonthLabels(r), Series: [("Revenue", r.ByMonth(r.Revenues, x => x.Date, x => x.Total)),
                ("Expenses", r.ByMonth(r.Expenses, x => x.Date, x => x.Total))])),
        new("profit-over-time", "Profit Over Time", "Monthly revenue less expenses", WidgetKind.Chart, ChartIcon,
            r => new(Labels: MonthLabels(r), Series: [("Profit", r.ByMonth(r.Revenues, x => x.Date, x => x.Total)
                .Zip(r.ByMonth(r.Expenses, x => x.Date, x => x.Total), (a, b) => a - b).ToArray())])),
        new("expenses-by-category", "Expenses by Category", "Where the money went in the date range", WidgetKind.Chart, ChartIcon,
            r => Grouped(r.Expenses.GroupBy(e => e.Category is { Length: > 0 } c ? c : "Uncategorized").Select(g => (g.Key, g.Sum(e => e.Total))), "Expenses")),
        new("revenue-by-customer", "Revenue by Customer", "Which customers brought in the most", WidgetKind.Chart, ChartIcon,
            r => Grouped(r.Revenues.GroupBy(x => r.CustomerName(x.CustomerId)).Select(g => (g.Key, g.Sum(x => x.Total))), "Revenue")),

        new("recent-expenses", "Recent Expenses", "The latest expenses in the date range", WidgetKind.Table, TableIcon,
            r => Table(["Date", "Description", "Amount"], r.Expenses.OrderByDescending(e => e.Date)
                .Select(e => new[] { DateFormatService.Format(e.Date), e.Description is { Length: > 0 } d ? d : e.Payee, r.Money(e.Total) }))),
        new("recent-revenue", "Recent Revenue", "The latest revenue in the date range", WidgetKind.Table, TableIcon,
            r => Table(["Date", "Customer", "Amount"], r.Revenues.OrderByDescending(x => x.Date)
                .Select(x => new[] { DateFormatService.Format(x.Date), r.CustomerName(x.CustomerId), r.Money(x.Total) }))),
        new("recent-invoices", "Recent Invoices", "The latest invoices and what is still owed", WidgetKind.Table, TableIcon,
            r => Table(["Invoice", "Customer", "Balance"], r.Data.Invoices.OrderByDescending(i => i.IssueDate)
                .Select(i => new[] { i.Id, r.CustomerName(i.CustomerId), r.Money(i.Balance) }))),

        new("overdue-invoices", "Overdue Invoices", "Invoices past their due date", WidgetKind.Other, TableIcon,
            r => Table(["Invoice", "Customer", "Days overdue"], r.Data.Invoices.Where(i => i.CurrentStatus(DateTime.Today) == InvoiceStatus.Overdue)
                .OrderBy(i => i.DueDate).Select(i => new[] { i.Id, r.CustomerName(i.CustomerId), (DateTime.Today - i.DueDate.Date).Days.ToString() }))),
        new("top-customers", "Top Customers", "Customers ranked by revenue in the date range", WidgetKind.Other, PeopleIcon,
            r => Table(["Customer", "Revenue"], r.Revenues.GroupBy(x => r.CustomerName(x.CustomerId))
                .OrderByDescending(g => g.Sum(x => x.Total)).Select(g => new[] { g.Key, r.Money(g.Sum(x => x.Total)) }))),
    ];

    /// <summary>
    /// Returns null for an Id no definition has, and the layout skips such entries when it shows a
    /// saved layout.
    /// </summary>
    public static WidgetDefinition? Find(string id) => All.FirstOrDefault(d => d.Id == id);

    /// <summary>The layout a new company's dashboard shows: four figures, two charts, two tables.</summary>
    public static List<List<(string Id, int Size)>> DefaultLayout =>
    [
        [("total-revenue", 1), ("total-expenses", 1), ("net-profit", 1), ("outstanding-invoices", 1)],
        [("revenue-vs-expenses", 2), ("expenses-by-category", 2)],
        [("recent-expenses", 2), ("recent-invoices", 2)],
    ];

    /// <summary>
    /// Uses the same Months as ByMonth, so each label lines up with its value; the month names
    /// follow the current culture.
    /// </summary>
    private static string[] MonthLabels(DashboardRange r) => r.Months.Select(m => m.ToString("MMM yy")).ToArray();

    private static WidgetContent Grouped(IEnumerable<(string Label, decimal Amount)> groups, string name)
    {
        // Only the eight largest groups are kept; with ten categories, the two smallest are left
        // off the chart.
        var top = groups.OrderByDescending(g => g.Amount).Take(8).ToArray();
        return new(Labels: top.Select(g => g.Label).ToArray(), Series: [(name, top.Select(g => (double)g.Amount).ToArray())]);
    }

    /// <summary>
    /// Headers are translated here, and only the first five rows are kept, so callers sort the rows
    /// before passing them in.
    /// </summary>
    private static WidgetContent Table(string[] headers, IEnumerable<string[]> rows) =>
        new(Headers: headers.Select(h => h.Translate()).ToArray(), Rows: rows.Take(5).ToList());
}
