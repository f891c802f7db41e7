/*
 * Turns a company's data and its monthly figures into a short list of insights, each with a
 * colour, a message, a description and an optional action. Find checks five rules in a fixed order
 * (overdue invoices, a loss in the latest month, category expense jumps, a three-month revenue
 * trend, low stock) and adds one row for each rule that fires. It treats the last entry of history
 * as the latest month.
 */
using Avalonia.Media;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.ViewModels;

namespace ZentaVia.Services;

/// <summary>What the Insights page points out, found in the same monthly figures the predictions use.</summary>
public static class InsightRules
{
    private static readonly IBrush Alert = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush Warning = new SolidColorBrush(Color.Parse("#D97706"));
    private static readonly IBrush Good = new SolidColorBrush(Color.Parse("#16A34A"));

    public static IReadOnlyList<InsightItem> Find(CompanyData data, List<MonthFigures> history, DateTime today)
    {
        string Money(decimal v) => CurrencyInfo.FormatAmount(v, data.Settings.Localization.Currency);
        // Rows are collected as tuples first, so the final row is known before the InsightItem
        // objects are built.
        var found = new List<(IBrush Color, string Message, string Description, string? Action)>();

        var overdue = data.Invoices.Where(i => i.CurrentStatus(today) == InvoiceStatus.Overdue).ToList();
        if (overdue.Count > 0)
            found.Add((Alert, "{0} overdue invoice(s)".TranslateFormat(overdue.Count),
                "Customers owe {0} past the due date.".TranslateFormat(Money(overdue.Sum(i => i.Balance))),
                "Send payment reminders from the Invoices page.".Translate()));

        if (history.Count > 0 && history[^1].Profit < 0)
            found.Add((Alert, "You spent more than you earned in {0}".TranslateFormat(history[^1].Month.ToString("MMMM")),
                "Expenses were {0} above revenue.".TranslateFormat(Money((decimal)-history[^1].Profit)), null));

        if (history.Count >= 4)
        {
            var last = history[^1].Month;
            var before = history[^4].Month;
            foreach (var category in data.Expenses.Where(e => e.IsCounted).GroupBy(e => e.Category).Where(g => g.Key.Length > 0))
            {
                var now = category.Where(e => e.Date.Year == last.Year && e.Date.Month == last.Month).Sum(e => e.Total);
                // This sums the expenses dated from the month three entries back up to, but not
                // including, the latest month, and divides by three.
                var average = category.Where(e => e.Date >= before && e.Date < last).Sum(e => e.Total) / 3;
                // A row needs both a 30% rise and at least 50 more. With an average of 200, 300
                // fires (50% up) but 250 does not. With an average of 100, 140 is 40% up but only
                // 40 more, so nothing is added.
                if (average > 0 && now > average * 1.3m && now - average >= 50)
                    found.Add((Warning, "{0} expenses rose {1:0}% in {2}".TranslateFormat(category.Key, (now / average - 1) * 100, last.ToString("MMMM")),
                        "{0} against an average of {1} over the three months before.".TranslateFormat(Money(now), Money(average)),
                        "Check the recent {0} expenses.".TranslateFormat(category.Key)));
            }
        }

        if (history.Count >= 6)
        {
            var recent = history[^3..].Sum(m => m.Revenue);
            var earlier = history[^6..^3].Sum(m => m.Revenue);
            // With no earlier revenue the change is 0, so no trend row appears. For example,
            // 10,000 and then 11,500 gives 15% up.
            var change = earlier == 0 ? 0 : (recent / earlier - 1) * 100;
            if (change >= 10)
                found.Add((Good, "Revenue is up {0:0}%".TranslateFormat(change), "The last three months brought in more than the three before.".Translate(), null));
            else if (change <= -10)
                found.Add((Warning, "Revenue is down {0:0}%".TranslateFormat(-change), "The last three months brought in less than the three before.".Translate(),
                    "Follow up with customers who bought less.".Translate()));
        }

        // Only stocked products with a reorder point above zero count. The amount available is
        // in-stock minus reserved, summed over every location.
        var lowStock = data.Products.Where(p => p.IsStocked && p.ReorderPoint > 0 && StockLevels.Locations(data, p).Sum(l => StockLevels.InStock(data, p, l) - StockLevels.Reserved(p, l)) <= p.ReorderPoint).ToList();
        if (lowStock.Count > 0)
            found.Add((Warning, "{0} product(s) low on stock".TranslateFormat(lowStock.Count),
                "{0} at or below the reorder point.".TranslateFormat(string.Join(", ", lowStock.Take(3).Select(p => p.Name))),
                "Reorder them from the Stock Levels page.".Translate()));

        // The last argument is true only for the final row.
        return found.Select((f, i) => new InsightItem(f.Color, f.Message, f.Description, f.Action, i == found.Count - 1)).ToList();
    }
}
