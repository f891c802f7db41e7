using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Invoices;

namespace ZentaVia.Core.Services;

/// <summary>
/// The company's books as double-entry postings, from which every report is read. Each record posts amounts
/// that sum to zero (debits positive, credits negative):
/// <list type="bullet">
/// <item>the opening bank balance: cash against opening balance (equity), before everything else;</item>
/// <item>a sale (revenue not made for an invoice): cash for its total against sales (subtotal + shipping − discount) and sales tax;</item>
/// <item>an invoice not in draft: receivables for its total against sales and sales tax on its issue date; each payment moves it from receivables to cash;
/// a refund, on its day, pays back what was paid and takes the sale, its tax and what is still owed off the books;</item>
/// <item>an expense: cash out for its total against its category and the tax paid (sales tax, claimed back) — but an expense that bought an
/// asset goes to fixed assets at the asset's cost, the rest to sales tax;</item>
/// <item>an asset bought without an expense was brought in by the owner: fixed assets against owner contributions; depreciation taken
/// before it was tracked comes off both;</item>
/// <item>depreciation at each month's end (<see cref="AssetDepreciation.Between"/>), and on disposal the book value leaves the fixed assets
/// against the sale price in cash, the difference being a gain or loss.</item>
/// </list>
/// Pending (not accepted) and returned entries are left out. Amounts are taken as entered.
/// </summary>
public static class Ledger
{
    /// <summary>
    /// Expense categories are accounts too, under their own names. KindOf files any name not listed
    /// here as an expense.
    /// </summary>
    public const string Cash = "Cash", Receivables = "Receivables", FixedAssets = "Fixed assets", SalesTax = "Sales tax",
        OpeningBalance = "Opening balance", OwnerContributions = "Owner contributions", Sales = "Sales",
        Depreciation = "Depreciation", DisposalGain = "Gain on disposal of assets";

    /// <summary>Where a cash posting's money came from or went to (the cash flow statement's lines).</summary>
    public const string FromCustomers = "Received from customers", ForExpenses = "Paid for expenses",
        AssetsBought = "Assets bought", AssetsSold = "Assets sold";

    public enum AccountKind { Asset, Liability, Equity, Income, Expense }

    public record Posting(DateTime Date, string Account, decimal Amount, string Description, string Reference, string? Flow = null);

    public static AccountKind KindOf(string account) => account switch
    {
        Cash or Receivables or FixedAssets => AccountKind.Asset,
        SalesTax => AccountKind.Liability,
        OpeningBalance or OwnerContributions => AccountKind.Equity,
        Sales or DisposalGain => AccountKind.Income,
        _ => AccountKind.Expense,
    };

    /// <summary>Every posting up to <paramref name="until"/>, by date.</summary>
    public static List<Posting> Postings(CompanyData data, DateTime until)
    {
        var list = new List<Posting>();
        // Drops zero lines and any whole record dated after until. Postings keep only the day.
        void Post(DateTime date, string description, string reference, params (string Account, decimal Amount, string? Flow)[] lines)
        {
            if (date.Date <= until.Date)
                list.AddRange(lines.Where(l => l.Amount != 0).Select(l => new Posting(date.Date, l.Account, l.Amount, description, reference, l.Flow)));
        }

        // Dated MinValue so it sorts first and falls inside every Balance.
        Post(DateTime.MinValue, "Opening bank balance", "", (Cash, data.Settings.OpeningBankBalance, null), (OpeningBalance, -data.Settings.OpeningBankBalance, null));
        // Revenue tied to an invoice is posted by that invoice below, so it is not counted twice.
        // A sale of 113 with 13 tax posts Cash +113, Sales −100 and Sales tax −13.
        foreach (var r in data.Revenues.Where(r => r.InvoiceId == null && r.IsCounted))
            Post(r.Date, r.Description, r.Id, (Cash, r.Total, FromCustomers), (Sales, -(r.Total - r.Tax), null), (SalesTax, -r.Tax, null));
        foreach (var i in data.Invoices.Where(i => i.Status != InvoiceStatus.Draft))
        {
            // These lines sum to zero only when Total equals Subtotal plus Tax.
            Post(i.IssueDate, $"Invoice {i.Id}", i.Id, (Receivables, i.Total, null), (Sales, -i.Subtotal, null), (SalesTax, -i.Tax, null));
            foreach (var p in i.Payments)
                Post(p.Date, $"Payment of invoice {i.Id}", i.Id, (Cash, p.Amount, FromCustomers), (Receivables, -p.Amount, null));
            // Without a "Refunded" history entry, no refund is posted. Take a total of 113 (100 +
            // 13 tax) with 50 paid: the refund posts Cash −50, Receivables −63, Sales +100 and
            // Sales tax +13, and receivables end at 113 − 50 − 63 = 0.
            if (i.Status == InvoiceStatus.Refunded && i.History.LastOrDefault(h => h.Action == "Refunded") is { } refund)
                Post(refund.Date, $"Refund of invoice {i.Id}", i.Id, (Cash, -i.RefundedAmount, FromCustomers), (Receivables, i.RefundedAmount - i.Total, null),
                    (Sales, i.Subtotal, null), (SalesTax, i.Tax, null));
        }
        foreach (var e in data.Expenses.Where(e => e.IsCounted))
        {
            var description = string.IsNullOrEmpty(e.Payee) ? e.Description : $"{e.Payee}: {e.Description}";
            // Here tax is whatever the total has over the asset's cost: a 1,130 expense for a
            // 1,000 asset puts 130 to sales tax.
            if (ExpenseAssetLink.AssetFor(data, e.Id) is { } asset)
                Post(e.Date, description, e.Id, (Cash, -e.Total, AssetsBought), (FixedAssets, asset.Cost, null), (SalesTax, e.Total - asset.Cost, null));
            else
                Post(e.Date, description, e.Id, (Cash, -e.Total, ForExpenses), (string.IsNullOrEmpty(e.Category) ? "Other" : e.Category, e.Amount, null), (SalesTax, e.Tax, null));
        }
        foreach (var a in data.Assets)
        {
            // An asset with no expense, or whose expense is not found, was contributed by the
            // owner. Cost 2,000 with 500 prior depreciation posts 1,500 on each side. When the
            // asset was bought, this posts −500 and +500 instead.
            var bought = a.ExpenseId == null || !data.Expenses.Any(e => e.Id == a.ExpenseId) ? a.Cost : 0;
            Post(a.PurchaseDate, a.Name, a.Id, (FixedAssets, bought - a.PriorDepreciation, null), (OwnerContributions, a.PriorDepreciation - bought, null));
            var last = a.DisposedDate is { } gone && gone < until ? gone : until;
            // Each month posts on its last day, so Post drops the month containing until unless
            // until is that last day.
            for (var month = new DateTime(a.PurchaseDate.Year, a.PurchaseDate.Month, 1); month <= last; month = month.AddMonths(1))
            {
                var amount = AssetDepreciation.Between(a, month, month.AddMonths(1).AddDays(-1));
                Post(month.AddMonths(1).AddDays(-1), $"Depreciation of {a.Name}", a.Id, (Depreciation, amount, null), (FixedAssets, -amount, null));
            }
            if (a.DisposedDate is { } disposed)
            {
                // A gain is a credit: book value 800 sold for 1,000 posts −200, and sold for 600
                // it posts +200, a loss.
                var bookValue = AssetDepreciation.BookValueAsOf(a, disposed);
                Post(disposed, $"Disposal of {a.Name}", a.Id, (Cash, a.SalePrice, AssetsSold), (FixedAssets, -bookValue, null),
                    (DisposalGain, bookValue - a.SalePrice, null));
            }
        }
        // OrderBy is stable, so postings on the same day keep the order in which they were made
        // above.
        return list.OrderBy(p => p.Date).ToList();
    }

    /// <summary>The sum of an account's postings in the period (both days included).</summary>
    public static decimal Sum(IEnumerable<Posting> postings, string account, DateTime from, DateTime to) =>
        postings.Where(p => p.Account == account && p.Date >= from.Date && p.Date <= to.Date).Sum(p => p.Amount);

    /// <summary>An account's balance at the end of a day.</summary>
    public static decimal Balance(IEnumerable<Posting> postings, string account, DateTime asOf) => Sum(postings, account, DateTime.MinValue, asOf);
}
