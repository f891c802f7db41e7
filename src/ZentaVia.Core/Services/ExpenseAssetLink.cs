using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Assets;

namespace ZentaVia.Core.Services;

/// <summary>
/// The tie between an expense and the asset bought with it: one asset per expense, and while the asset stands
/// the reports count its cost as depreciation instead of as an expense.
/// </summary>
public static class ExpenseAssetLink
{
    /// <summary>A CRA class's yearly rate (%) and its first-year factor for one purchase date.</summary>
    public sealed record CcaChoice(decimal RatePercent, decimal FirstYearFactor);

    /// <summary>The asset bought with that expense, or null.</summary>
    public static FixedAsset? AssetFor(CompanyData data, string expenseId) =>
        data.Assets.FirstOrDefault(a => a.ExpenseId == expenseId);
}
