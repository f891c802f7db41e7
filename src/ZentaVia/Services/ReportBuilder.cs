/*
 * Builds the five financial reports as row lists from the company's ledger postings. Build fetches
 * the postings once, then one switch branch per report type turns account sums and balances into
 * heading, normal and total lines; the Tax Summary takes the default branch. Postings hold debits
 * as positive and credits as negative amounts, so income, liability and equity figures are negated
 * for display. After the switch, the column layout and period caption are chosen by report type
 * and packed into a ReportDocument. Only the Income Statement gets a chart, and Money formats
 * every amount the same way.
 */
using System.Globalization;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Reports;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using static ZentaVia.Core.Services.Ledger;

namespace ZentaVia.Services;

/// <summary>The five reports, read from the company's <see cref="Ledger"/> postings for a period.</summary>
public static class ReportBuilder
{
    /// <summary>
    /// Any type not listed falls to "Tax Summary", the same catch-all that the default branch of
    /// Build uses.
    /// </summary>
    public static string TitleOf(ReportType type) => type switch
    {
        ReportType.IncomeStatement => "Income Statement",
        ReportType.BalanceSheet => "Balance Sheet",
        ReportType.CashFlowStatement => "Cash Flow Statement",
        ReportType.GeneralLedger => "General Ledger",
        _ => "Tax Summary",
    };

    public static ReportDocument Build(ReportType type, CompanyData data, DateTime from, DateTime to)
    {
        // Postings receives only the end date, so each report below applies the start date itself,
        // through InPeriod, Flow or the `p.Date >= from.Date` checks.
        var postings = Postings(data, to);
        var lines = new List<ReportLine>();
        ReportChart? chart = null;
        // These local helpers append to `lines`. A heading gets an empty amount cell, which lets
        // the renderer let its label run across the whole row.
        void Line(string label, decimal amount, LineStyle style = LineStyle.Normal) => lines.Add(new ReportLine([label.Translate(), Money(amount)], style));
        void Heading(string label) => lines.Add(new ReportLine([label.Translate(), ""], LineStyle.Heading));
        decimal InPeriod(string account) => Sum(postings, account, from, to);
        // Every account that has a posting, once each, ordered by account kind and then by name;
        // the General Ledger lists its sections in this order.
        var accounts = postings.Select(p => p.Account).Distinct().OrderBy(a => KindOf(a)).ThenBy(a => a).ToList();
        // Depreciation is removed from its sorted place and appended at the end, so it is listed
        // last. Entries whose period sum is zero are dropped, Depreciation included.
        var expenses = accounts.Where(a => KindOf(a) == AccountKind.Expense && a != Depreciation).Append(Depreciation)
            .Select(a => (Label: a, Value: InPeriod(a))).Where(e => e.Value != 0).ToList();

        switch (type)
        {
            case ReportType.IncomeStatement:
                Heading("Revenue");
                // Sales are credits, so the period sum is negative and is negated: postings
                // summing to -5,000.00 show as revenue 5,000.00.
                var sales = -InPeriod(Sales);
                Line(Sales, sales);
                Line("Total revenue", sales, LineStyle.Total);
                Heading("Expenses");
                foreach (var (label, value) in expenses)
                    Line(label, value);
                Line("Total expenses", expenses.Sum(e => e.Value), LineStyle.Total);
                // Disposal gains are credits as well; the line is shown only when the period has
                // any.
                var gain = -InPeriod(DisposalGain);
                if (gain != 0)
                    Line("Gain (loss) on disposal of assets", gain);
                // For example, revenue 5,000, expenses 3,200 and a disposal gain of 300 give a net
                // income of 2,100.
                Line("Net income", sales - expenses.Sum(e => e.Value) + gain, LineStyle.Total);
                // The chart has one bar per listed expense, in the same order and with the same
                // values as the expense lines.
                chart = new ReportChart("Expenses by category".Translate(), expenses.Select(e => (e.Label.Translate(), e.Value)).ToList());
                break;
            case ReportType.BalanceSheet:
                Heading("Assets");
                // Balances are taken as of `to` and are not limited to the period, since the
                // balance sheet is a point-in-time view.
                foreach (var account in new[] { Cash, Receivables, FixedAssets })
                    Line(account, Balance(postings, account, to));
                // The total sums every asset-kind account found in the postings, not only the
                // three listed above.
                Line("Total assets", accounts.Where(a => KindOf(a) == AccountKind.Asset).Sum(a => Balance(postings, a, to)), LineStyle.Total);
                Heading("Liabilities");
                Line("Sales tax owing", -Balance(postings, SalesTax, to));
                Line("Total liabilities", -Balance(postings, SalesTax, to), LineStyle.Total);
                Heading("Equity");
                // Retained earnings are the negated all-time balances of income and expense
                // accounts. Income of -8,000 plus expenses of 5,000 gives -3,000, shown as 3,000.
                var earnings = -accounts.Where(a => KindOf(a) is AccountKind.Income or AccountKind.Expense).Sum(a => Balance(postings, a, to));
                Line(OpeningBalance, -Balance(postings, OpeningBalance, to));
                Line(OwnerContributions, -Balance(postings, OwnerContributions, to));
                Line("Retained earnings", earnings);
                // Opening balance and owner contributions are credit balances, so subtracting them
                // adds their displayed amounts to equity.
                var equity = earnings - Balance(postings, OpeningBalance, to) - Balance(postings, OwnerContributions, to);
                Line("Total equity", equity, LineStyle.Total);
                // Liabilities are the negated sales-tax balance, so subtracting that balance adds
                // them to equity.
                Line("Total liabilities and equity", equity - Balance(postings, SalesTax, to), LineStyle.Total);
                break;
            case ReportType.CashFlowStatement:
                // Sums every posting tagged with the given cash-flow category from the start date
                // on. Only `from` is checked here.
                decimal Flow(string flow) => postings.Where(p => p.Flow == flow && p.Date >= from.Date).Sum(p => p.Amount);
                // Cash at start is the balance at the end of the day before `from`.
                Line("Cash at start", Balance(postings, Cash, from.AddDays(-1)));
                Heading("Operating activities");
                Line(FromCustomers, Flow(FromCustomers));
                Line(ForExpenses, Flow(ForExpenses));
                Line("Net cash from operations", Flow(FromCustomers) + Flow(ForExpenses), LineStyle.Total);
                Heading("Investing activities");
                Line(AssetsBought, Flow(AssetsBought));
                Line(AssetsSold, Flow(AssetsSold));
                Line("Net cash from investing", Flow(AssetsBought) + Flow(AssetsSold), LineStyle.Total);
                Line("Net change in cash", InPeriod(Cash));
                Line("Cash at end", Balance(postings, Cash, to), LineStyle.Total);
                break;
            case ReportType.GeneralLedger:
                // Only accounts with at least one posting on or after the start date get a
                // section.
                foreach (var account in accounts.Where(a => postings.Any(p => p.Account == a && p.Date >= from.Date)))
                {
                    // The section opens with the balance brought forward to the day before the
                    // period. Each entry then adds its amount to it.
                    var balance = Balance(postings, account, from.AddDays(-1));
                    lines.Add(new ReportLine([account.Translate(), "", "", "", ""], LineStyle.Heading));
                    lines.Add(new ReportLine(["", "Balance forward".Translate(), "", "", Money(balance)]));
                    // Each row puts a positive amount under Debit and a negated negative amount
                    // under Credit. `balance += p.Amount` updates the running balance and prints
                    // it: a forward balance of 1,000 with a 200 debit and a 50 credit gives 1,200
                    // and then 1,150.
                    var entries = postings.Where(p => p.Account == account && p.Date >= from.Date).ToList();
                    foreach (var p in entries)
                        lines.Add(new ReportLine([DateFormatService.Format(p.Date), p.Description, p.Amount > 0 ? Money(p.Amount) : "",
                            p.Amount < 0 ? Money(-p.Amount) : "", Money(balance += p.Amount)]));
                    // The total row sums the section's debits and credits separately and repeats
                    // the final running balance.
                    lines.Add(new ReportLine(["", "Total {0}".TranslateFormat(account.Translate()), Money(entries.Where(p => p.Amount > 0).Sum(p => p.Amount)),
                        Money(-entries.Where(p => p.Amount < 0).Sum(p => p.Amount)), Money(balance)], LineStyle.Total));
                }
                break;
            default:
                // Sales-tax postings from the start date on are grouped by the first day of their
                // month, one row per month. Rows follow the order in which months first appear in
                // the list.
                var tax = postings.Where(p => p.Account == SalesTax && p.Date >= from.Date).ToList();
                foreach (var month in tax.GroupBy(p => new DateTime(p.Date.Year, p.Date.Month, 1)))
                    lines.Add(TaxLine(month.Key.ToString("MMMM yyyy", CultureInfo.InvariantCulture), month.ToList(), LineStyle.Normal));
                lines.Add(TaxLine("Total".Translate(), tax, LineStyle.Total));
                break;
        }

        // The column widths are fractions of the printable width, and each layout adds up to 1:
        // 0.17 + 0.38 + 3 × 0.15, 0.28 + 3 × 0.24, and 0.7 + 0.3.
        IReadOnlyList<ReportColumn> columns = type switch
        {
            ReportType.GeneralLedger => [new("Date".Translate(), 0.17f, false), new("Description".Translate(), 0.38f, false),
                new("Debit".Translate(), 0.15f, true), new("Credit".Translate(), 0.15f, true), new("Balance".Translate(), 0.15f, true)],
            ReportType.TaxSummary => [new("Month".Translate(), 0.28f, false), new("Collected on sales".Translate(), 0.24f, true),
                new("Paid on purchases".Translate(), 0.24f, true), new("Net owing".Translate(), 0.24f, true)],
            _ => [new("", 0.7f, false), new("Amount ({0})".TranslateFormat(data.Settings.Localization.Currency), 0.3f, true)],
        };
        // The balance sheet states a single date; every other report states its range.
        var period = type == ReportType.BalanceSheet
            ? "As of {0}".TranslateFormat(DateFormatService.Format(to))
            : "{0} to {1}".TranslateFormat(DateFormatService.Format(from), DateFormatService.Format(to));
        return new ReportDocument(type, TitleOf(type).Translate(), data.Settings.Company.Name, period, columns, lines, chart);
    }

    private static ReportLine TaxLine(string label, List<Posting> tax, LineStyle style)
    {
        // Credits are tax collected and debits are tax paid. Postings of -150 and +40 give
        // collected 150.00, paid 40.00 and net owing 110.00.
        decimal collected = -tax.Where(p => p.Amount < 0).Sum(p => p.Amount), paid = tax.Where(p => p.Amount > 0).Sum(p => p.Amount);
        return new ReportLine([label, Money(collected), Money(paid), Money(collected - paid)], style);
    }

    /// <summary>
    /// The invariant culture is used with an explicit negative section: 1234.5 becomes "1,234.50"
    /// and -1234.5 becomes "-1,234.50".
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("#,##0.00;-#,##0.00", CultureInfo.InvariantCulture);
}
