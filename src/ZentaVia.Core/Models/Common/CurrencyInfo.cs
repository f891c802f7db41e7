using System.Globalization;

namespace ZentaVia.Core.Models.Common;

/// <summary>The currencies a company can keep its books in, and how their amounts are written.</summary>
public static class CurrencyInfo
{
    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["USD"] = "$", ["CAD"] = "CA$", ["EUR"] = "€", ["GBP"] = "£", ["AUD"] = "A$", ["NZD"] = "NZ$",
        ["JPY"] = "¥", ["CHF"] = "CHF ", ["CNY"] = "CN¥", ["INR"] = "₹", ["MXN"] = "MX$", ["SEK"] = "SEK ",
        ["NOK"] = "NOK ", ["DKK"] = "DKK ", ["ZAR"] = "R", ["SGD"] = "S$", ["HKD"] = "HK$", ["BRL"] = "R$",
    };

    public static IReadOnlyList<string> Codes { get; } = Symbols.Keys.ToList();

    /// <summary>The amount with the currency's symbol, two decimals (none for JPY), minus sign in front.</summary>
    public static string FormatAmount(decimal amount, string currencyCode)
    {
        // A code missing from the table is written before the amount, e.g. -1234.5 in PLN becomes
        // "-PLN 1,234.50".
        var symbol = Symbols.GetValueOrDefault(currencyCode, currencyCode + " ");
        var digits = currencyCode == "JPY" ? "N0" : "N2";
        // The invariant culture gives comma thousands separators and a dot for decimals on every
        // machine, e.g. "-$1,234.50".
        var text = symbol + Math.Abs(amount).ToString(digits, CultureInfo.InvariantCulture);
        return amount < 0 ? "-" + text : text;
    }
}
