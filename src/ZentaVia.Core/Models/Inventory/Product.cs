namespace ZentaVia.Core.Models.Inventory;

/// <summary>Something the company sells or buys: a stocked product or a service.</summary>
public class Product
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Sku { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>"Product" (stocked) or "Service".</summary>
    public string ItemType { get; set; } = "Product";

    public string? CategoryId { get; set; }
    public string? SupplierId { get; set; }

    /// <summary>The selling price.</summary>
    public decimal UnitPrice { get; set; }

    /// <summary>What one unit costs the company.</summary>
    public decimal CostPrice { get; set; }

    /// <summary>At or below this many available units the stock is low.</summary>
    public decimal ReorderPoint { get; set; }

    /// <summary>Above this many units the stock is overstock; 0 means no limit.</summary>
    public decimal OverstockLevel { get; set; }

    /// <summary>The opening stock and reserved units per location; adjustments change the stock from there.</summary>
    public List<ProductStock> Stock { get; set; } = [];

    /// <summary>
    /// Any type but exactly "Service" is stocked, including an empty or misspelled one.
    /// </summary>
    public bool IsStocked => ItemType != "Service";

    public Product Clone()
    {
        var copy = (Product)MemberwiseClone();
        // Stock rows are copied with `with`, so editing the copy's stock leaves the original
        // alone.
        copy.Stock = Stock.Select(s => s with { }).ToList();
        return copy;
    }
}

/// <summary>A product's stock at one location, before any adjustment.</summary>
public record ProductStock
{
    public string LocationId { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Reserved { get; set; }
}

/// <summary>A group of products.</summary>
public class Category
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>A place where stock is kept (warehouse, shop, van).</summary>
public class Location
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public enum StockAdjustmentType
{
    Add,
    Remove,
    Set
}

/// <summary>A change of a product's stock at one location: units added, removed, or the count set.</summary>
public class StockAdjustment
{
    public string Id { get; set; } = "";
    public DateTime Date { get; set; }
    public string ProductId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public StockAdjustmentType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal PreviousStock { get; set; }
    public decimal NewStock { get; set; }
    public string Reference { get; set; } = "";
    public string Reason { get; set; } = "";
}
