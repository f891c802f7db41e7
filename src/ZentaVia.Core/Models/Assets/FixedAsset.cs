using System.Text.Json.Serialization;

namespace ZentaVia.Core.Models.Assets;

/// <summary>
/// Something the business owns and uses for more than a year: what it cost, how it loses value and, once it has
/// left the business, when and for how much. Amounts are in <see cref="Currency"/>.
/// </summary>
public class FixedAsset
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AssetType Type { get; set; }
    public DateTime PurchaseDate { get; set; }
    public decimal Cost { get; set; }
    /// <summary>
    /// New assets are in USD until a currency is set.
    /// </summary>
    public string Currency { get; set; } = "USD";

    /// <summary>The expense it was bought with, or null.</summary>
    public string? ExpenseId { get; set; }

    public DepreciationMethod Method { get; set; }

    /// <summary>Straight line only: the years it is used for.</summary>
    public decimal? UsefulLifeYears { get; set; }

    /// <summary>Declining balance only: the share of the book value claimed each year.</summary>
    public decimal? RatePercent { get; set; }

    /// <summary>The CRA capital cost allowance class, e.g. "8" or "10.1", or null.</summary>
    public string? CcaClass { get; set; }

    /// <summary>The CRA first-year rule as a multiple of the rate (0.5 for the half-year rule), or null.</summary>
    public decimal? FirstYearFactor { get; set; }

    /// <summary>The value it is expected to keep: the book value never goes below it.</summary>
    public decimal EndValue { get; set; }

    /// <summary>Depreciation claimed before <see cref="TrackedFrom"/>, taken off the cost.</summary>
    public decimal PriorDepreciation { get; set; }

    /// <summary>January 1 of the first year these books depreciate it, when it was bought earlier; otherwise null.</summary>
    public DateTime? TrackedFrom { get; set; }

    public DateTime? DisposedDate { get; set; }
    public AssetDisposalKind? DisposalKind { get; set; }

    /// <summary>What it was sold for; 0 when it was not sold.</summary>
    public decimal SalePrice { get; set; }

    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Disposal is decided by the date alone; DisposalKind does not change it.
    /// </summary>
    [JsonIgnore]
    public bool IsDisposed => DisposedDate is not null;

    /// <summary>Depreciated the CRA way: a class rate on what is left, with the class's first-year rule.</summary>
    [JsonIgnore]
    public bool FollowsCca => CcaClass is not null && FirstYearFactor is not null && RatePercent is not null
        && Method == DepreciationMethod.DecliningBalance;

    /// <summary>The money it left the business for: the sale price under the name the list reads.</summary>
    [JsonIgnore]
    public decimal Proceeds => SalePrice;

    /// <summary>
    /// A shallow copy is enough, because every property is a string, enum, date or number.
    /// </summary>
    public FixedAsset Clone() => (FixedAsset)MemberwiseClone();

    /// <summary>Takes every stored value of <paramref name="other"/>, the id included.</summary>
    public void CopyFrom(FixedAsset other)
    {
        // Only settable properties are copied, so the computed ones are skipped. A new settable
        // property is copied without any change here.
        foreach (var property in typeof(FixedAsset).GetProperties().Where(p => p.CanWrite))
        {
            // Id, CreatedAt and UpdatedAt are overwritten as well.
            property.SetValue(this, property.GetValue(other));
        }
    }
}

public enum AssetType { Land, Building, FurnitureAndEquipment, ComputerEquipment, Vehicle, Other }

public enum DepreciationMethod { StraightLine, DecliningBalance }

public enum AssetDisposalKind { Sold, Disposed }

/// <summary>The names the asset types are shown by.</summary>
public static class AssetTypeNames
{
    /// <summary>
    /// The other types are shown by their enum names, e.g. "Vehicle".
    /// </summary>
    public static string ToDisplayName(this AssetType type) => type switch
    {
        AssetType.FurnitureAndEquipment => "Furniture & equipment",
        AssetType.ComputerEquipment => "Computer equipment",
        _ => type.ToString(),
    };
}

/// <summary>The choices the asset forms offer; the view model compares against these exact texts.</summary>
public static class AssetOptions
{
    public static IReadOnlyList<string> Methods { get; } = ["Straight line", "Declining balance"];

    /// <summary>"Sold", then the ways it leaves with no money, all stored as <see cref="AssetDisposalKind.Disposed"/>.</summary>
    public static IReadOnlyList<string> DisposalKinds { get; } = ["Sold", "Given away", "Thrown out"];
}
