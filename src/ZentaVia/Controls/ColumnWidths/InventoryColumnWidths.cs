namespace ZentaVia.Controls.ColumnWidths;

/// <summary>Column widths of the Products table.</summary>
public class ProductsTableColumnWidths() : TableColumnWidths("Products", new()
{
    ["Selection"] = 40, ["Name"] = 240, ["Type"] = 110, ["Category"] = 150, ["Supplier"] = 170, ["Actions"] = 100
})
{
    public double SelectionColumnWidth => Width("Selection");
    public double NameColumnWidth => Width("Name");
    public double TypeColumnWidth => Width("Type");
    public double CategoryColumnWidth => Width("Category");
    public double SupplierColumnWidth => Width("Supplier");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Stock levels table.</summary>
public class StockLevelsTableColumnWidths() : TableColumnWidths("StockLevels", new()
{
    ["Product"] = 200, ["Sku"] = 100, ["Category"] = 120, ["Location"] = 130, ["InStock"] = 90, ["Reserved"] = 90,
    ["Available"] = 90, ["ReorderPoint"] = 110, ["Status"] = 110, ["Actions"] = 100
})
{
    public double ProductColumn => Width("Product");
    public double SkuColumn => Width("Sku");
    public double CategoryColumn => Width("Category");
    public double LocationColumn => Width("Location");
    public double InStockColumn => Width("InStock");
    public double ReservedColumn => Width("Reserved");
    public double AvailableColumn => Width("Available");
    public double ReorderPointColumn => Width("ReorderPoint");
    public double StatusColumn => Width("Status");
    public double ActionsColumn => Width("Actions");
}

/// <summary>Column widths of the Stock adjustments table (keys are the headers' column names).</summary>
public class StockAdjustmentsTableColumnWidths() : TableColumnWidths("StockAdjustments", new()
{
    ["Date"] = 110, ["Reference"] = 110, ["Product"] = 190, ["Location"] = 130, ["Quantity"] = 100, ["Previous"] = 80,
    ["New"] = 80, ["Reason"] = 180, ["Actions"] = 100
})
{
    public double Date => Width("Date");
    public double Reference => Width("Reference");
    public double Product => Width("Product");
    public double Location => Width("Location");
    public double Adjustment => Width("Quantity");
    public double Previous => Width("Previous");
    public double New => Width("New");
    public double Reason => Width("Reason");
    public double Actions => Width("Actions");
}
