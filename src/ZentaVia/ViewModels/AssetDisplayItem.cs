using ZentaVia.Core.Models.Common;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// Display item for asset in list.
/// </summary>
public class AssetDisplayItem
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;

    /// <summary>True when the type is Land — the single type that doesn't depreciate.</summary>
    public bool IsLand { get; init; }
    public DateTime PurchaseDate { get; init; }

    /// <summary>ISO 4217 currency the figures below are expressed in.</summary>
    public string Currency { get; init; } = "USD";

    public decimal Cost { get; init; }
    public decimal ThisYear { get; init; }
    public decimal BookValue { get; init; }
    public decimal SoldFor { get; init; }
    public string Status { get; init; } = "In use";

    /// <summary>
    /// Any status other than the exact, case-sensitive "In use" counts as disposed and blanks the
    /// book value.
    /// </summary>
    public bool IsDisposed => Status != "In use";
    public bool IsSold => Status == "Sold";

    /// <summary>Purchase date in the user's chosen display format (app-wide setting).</summary>
    public string PurchaseDateFormatted => DateFormatService.Format(PurchaseDate);

    public string CostFormatted => CurrencyInfo.FormatAmount(Cost, Currency);
    /// <summary>
    /// Land never depreciates, so its yearly figure shows a dash instead of an amount.
    /// </summary>
    public string ThisYearFormatted => IsLand ? "-" : CurrencyInfo.FormatAmount(ThisYear, Currency);
    public string BookValueFormatted => IsDisposed ? "-" : CurrencyInfo.FormatAmount(BookValue, Currency);
    /// <summary>
    /// Disposals other than "Sold" show a dash even when SoldFor holds an amount.
    /// </summary>
    public string SoldForFormatted => IsSold ? CurrencyInfo.FormatAmount(SoldFor, Currency) : "-";
}
