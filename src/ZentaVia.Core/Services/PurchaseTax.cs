using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Services;

/// <summary>
/// Whether the tax paid on a purchase is part of what an asset cost. A sales tax (the United States) is; a
/// GST/HST or VAT the business claims back is not.
/// </summary>
public static class PurchaseTax
{
    public enum Rule { Recoverable, PartOfCost }

    /// <summary>
    /// Only an exact match on "United States" makes tax part of the cost; any other country,
    /// including a blank one, is treated as recoverable.
    /// </summary>
    public static Rule RuleFor(CompanyData data) =>
        data.Settings.Company.Country == "United States" ? Rule.PartOfCost : Rule.Recoverable;

    /// <summary>What the expense's purchase cost as an asset, in the expense's own currency.</summary>
    public static decimal Cost(Expense expense, Rule rule) =>
        rule == Rule.PartOfCost ? expense.Amount + expense.Tax : expense.Amount;
}
