using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Assets;
using ZentaVia.ViewModels;
using CcaChoice = ZentaVia.Core.Services.ExpenseAssetLink.CcaChoice;

namespace ZentaVia.Core.Services;

/// <summary>
/// The CRA capital cost allowance classes a small Canadian business most often claims, with their yearly rates
/// and first-year rules, shipped in this table (CRA, "Classes of depreciable property").
/// </summary>
public static class CanadianAssetRates
{
    /// <summary>Class, rate %, whether the half-year rule applies, the asset type and the label in the type list.</summary>
    private static readonly (string Class, decimal Rate, bool HalfYear, AssetType Type, string Label)[] Classes =
    [
        ("1", 4, true, AssetType.Building, "Building (class 1)"),
        ("8", 20, true, AssetType.FurnitureAndEquipment, "Furniture & equipment (class 8)"),
        ("10", 30, true, AssetType.Vehicle, "Vehicle (class 10)"),
        ("10.1", 30, true, AssetType.Vehicle, "Passenger vehicle over the cost limit (class 10.1)"),
        ("12", 100, false, AssetType.Other, "Small tools under $500 (class 12)"),
        ("50", 55, true, AssetType.ComputerEquipment, "Computer equipment (class 50)"),
    ];

    /// <summary>The company is in Canada.</summary>
    public static bool AppliesTo(CompanyData? data) => data?.Settings.Company.Country == "Canada";

    /// <summary>Does nothing: it never reaches the network, and the table shipped above stays in use (a new table comes with a new version).</summary>
    public static void CheckForUpdateOnce()
    {
    }

    /// <summary>For a Canadian company, land, one type per CRA class, and other; elsewhere, the plain types.</summary>
    public static List<AssetTypeOption> TypeOptions(CompanyData? data) => AppliesTo(data)
        ? [new(AssetType.Land, "Land", null), .. Classes.Select(c => new AssetTypeOption(c.Type, c.Label, c.Class)), new(AssetType.Other, "Other", null)]
        : Enum.GetValues<AssetType>().Select(t => new AssetTypeOption(t, t.ToDisplayName(), null)).ToList();

    /// <summary>The option for that type and class, added to <paramref name="options"/> when it is not there.</summary>
    public static AssetTypeOption Find(List<AssetTypeOption> options, AssetType type, string? ccaClass)
    {
        // A null class matches only options that have no class, such as land and other.
        var option = options.FirstOrDefault(o => o.Type == type && o.CcaClass == ccaClass);
        if (option is null)
        {
            // A type and class missing from the list are added to the list passed in, so they can
            // still be shown.
            option = new AssetTypeOption(type, ccaClass is null ? type.ToDisplayName() : $"{type.ToDisplayName()} (class {ccaClass})", ccaClass);
            options.Add(option);
        }

        return option;
    }

    /// <summary>
    /// The class's rate and the first-year factor for something bought that day, or null for no or an unknown class.
    /// The half-year rule claims half the rate in the first year. The accelerated investment incentive (bought after
    /// November 20, 2018, and before 2028) lifts that to 1.5 times the rate until 2023 and 1 time from 2024; for a
    /// class without the half-year rule to 1.5 and 1.25 times. The purchase date stands for the date put in use.
    /// </summary>
    public static CcaChoice? Choice(string? ccaClass, DateTime purchasedOn)
    {
        // With no match, FirstOrDefault gives the default tuple, whose Class is null. A null or
        // unlisted class therefore returns null.
        if (Classes.FirstOrDefault(c => c.Class == ccaClass) is not { Class: not null } row)
        {
            return null;
        }

        // The boost is 1 for purchases from November 21, 2018 through 2023, 0.5 from 2024 to 2027,
        // and 0 otherwise. Any time on November 20 is before midnight of the 21st and gets none.
        decimal boost = purchasedOn < new DateTime(2018, 11, 21) || purchasedOn.Year > 2027 ? 0 : purchasedOn.Year < 2024 ? 1 : 0.5m;
        // Half-year classes get 0.5, 1.5 or 1; others get 1, 1.5 or 1.25. Class 50 bought in 2020
        // claims 55 × 1.5 = 82.5% in the first year; class 12 then claims 150%, which Describe
        // caps at 100%.
        return new CcaChoice(row.Rate, row.HalfYear ? 0.5m + boost : 1 + boost / 2);
    }

    /// <summary>The rule in words, for the hint under the method.</summary>
    public static string? Describe(CcaChoice choice) =>
        $"CRA: {Math.Min(100, choice.RatePercent * choice.FirstYearFactor):0.##}% in the year it was bought, then "
        + $"{choice.RatePercent:0.##}% of what is left each year"
        + (choice.FirstYearFactor switch { 0.5m => " (the half-year rule).", > 1 => " (the accelerated investment incentive).", _ => "." });
}
