using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Inventory;

namespace ZentaVia.Core.Services;

/// <summary>
/// Stock levels computed from the products' opening stock and the stock adjustments, in date order.
/// </summary>
public static class StockLevels
{
    /// <summary>The units of the product at the location after every adjustment (or those before <paramref name="before"/>).</summary>
    public static decimal InStock(CompanyData data, Product product, string locationId, DateTime? before = null)
    {
        // A location with no opening stock entry starts at zero.
        var stock = product.Stock.FirstOrDefault(s => s.LocationId == locationId)?.Quantity ?? 0;
        // Adjustments are applied in date order. When before is given, only adjustments strictly
        // earlier than it count.
        foreach (var adjustment in data.StockAdjustments
                     .Where(a => a.ProductId == product.Id && a.LocationId == locationId && (before == null || a.Date < before))
                     .OrderBy(a => a.Date))
            stock = Apply(stock, adjustment.Type, adjustment.Quantity);
        return stock;
    }

    public static decimal Reserved(Product product, string locationId) =>
        product.Stock.FirstOrDefault(s => s.LocationId == locationId)?.Reserved ?? 0;

    /// <summary>
    /// Any type other than Add or Remove sets the level outright to the quantity, and later
    /// adjustments build on that. Example: 10, Add 5, set to 8, Remove 3 leaves 5.
    /// </summary>
    public static decimal Apply(decimal stock, StockAdjustmentType type, decimal quantity) => type switch
    {
        StockAdjustmentType.Add => stock + quantity,
        StockAdjustmentType.Remove => stock - quantity,
        _ => quantity
    };

    /// <summary>The locations where the product has stock or adjustments; a stocked product with none is at the first location.</summary>
    public static IEnumerable<string> Locations(CompanyData data, Product product)
    {
        // Each location appears once: opening-stock locations first, then those known only from
        // adjustments.
        var ids = product.Stock.Select(s => s.LocationId)
            .Concat(data.StockAdjustments.Where(a => a.ProductId == product.Id).Select(a => a.LocationId))
            .Distinct().ToList();
        // A product with neither stock nor adjustments is placed at the first location. When the
        // company has no locations, the list is empty.
        if (ids.Count == 0 && data.Locations.Count > 0)
            ids.Add(data.Locations[0].Id);
        return ids;
    }

    /// <summary>"Out of Stock", "Low Stock", "Overstock" or "In Stock", from the available units.</summary>
    public static string Status(Product product, decimal available) =>
        available <= 0 ? "Out of Stock"
        : available <= product.ReorderPoint ? "Low Stock"
        : product.OverstockLevel > 0 && available > product.OverstockLevel ? "Overstock"
        : "In Stock";

    /// <summary>The location with this name, added to the company's locations when new ("Main Location" when blank).</summary>
    public static Location LocationNamed(CompanyData data, string? name)
    {
        // The name is trimmed and matched ignoring case, so " warehouse " finds "Warehouse"
        // instead of adding a second location.
        name = string.IsNullOrWhiteSpace(name) ? "Main Location" : name.Trim();
        if (data.Locations.FirstOrDefault(l => l.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } location)
            return location;
        location = new Location { Id = new IdGenerator(data).NextLocationId(), Name = name };
        data.Locations.Add(location);
        return location;
    }

    /// <summary>The category with this name, added when new; none when blank.</summary>
    public static Category? CategoryNamed(CompanyData data, string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        // Matching is trimmed and ignores case, as for locations. A blank name never creates a
        // category.
        if (data.Categories.FirstOrDefault(c => c.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } category)
            return category;
        category = new Category { Id = new IdGenerator(data).NextCategoryId(), Name = name.Trim() };
        data.Categories.Add(category);
        return category;
    }
}
