/*
 * Tests the product and stock pages end to end in a headless Avalonia window by driving the
 * app-wide modal view models on App the way the forms would. Each test creates a fresh company and
 * adds products through the product form. It then opens a page view model, runs its commands and
 * checks stock levels, status labels, counters and undo. Adjust and Level look rows up in the
 * stock page's current PaginatedItems, so a tab or filter must be reset before a lookup that needs
 * every row. The modal view models live for the whole run, so state left by one test is cleared
 * when the next one starts.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class ProductsTests
{
    /// <summary>
    /// App-wide product form whose fields persist between uses, which is why AddProduct opens the
    /// add modal before filling them in.
    /// </summary>
    private static ProductModalsViewModel Products => App.ProductModalsViewModel;

    /// <summary>
    /// App-wide adjustment form shared by the stock page and the adjustments page; its filters
    /// outlive each test.
    /// </summary>
    private static StockAdjustmentsModalsViewModel Adjustments => App.StockAdjustmentsModalsViewModel;

    /// <summary>
    /// Creating the company in a new folder replaces CompanyData. The adjustment filters are then
    /// cleared, because a filter left by an earlier test, such as a product or end date, would hide
    /// the new rows.
    /// </summary>
    private static CompanyData NewCompany()
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        Adjustments.ClearFilters();
        return App.CompanyManager.CompanyData!;
    }

    /// <summary>Adds a product through the product form.</summary>
    private static void AddProduct(string name, decimal opening, decimal reorderPoint, decimal overstock = 0)
    {
        // The SKU is the first three letters upper-cased, so "Blue Widget" gets "BLU", and a name
        // shorter than three characters makes the range throw. Opening stock is placed at "Main
        // Warehouse", the location that Adjust and Level later look up.
        Products.OpenAddModal();
        (Products.Name, Products.Sku, Products.LocationName) = (name, name[..3].ToUpper(), "Main Warehouse");
        (Products.OpeningStock, Products.ReorderPoint, Products.OverstockLevel) = (opening, reorderPoint, overstock);
        Products.SaveCommand.Execute(null);
    }

    /// <summary>Saves an adjustment of the product at the location through the adjustment form opened from its stock row.</summary>
    private static void Adjust(StockLevelsViewModel levels, string product, string location, string type, string quantity, string? to = null)
    {
        // Transfers go through the transfer command and every other type through the adjust
        // command. Both take the stock row, so the form opens on that product and location. The
        // quantity is passed as text, as a user would type it.
        var row = Level(levels, product, location);
        (type == StockAdjustmentsModalsViewModel.TransferType ? levels.TransferStockCommand : levels.AdjustStockCommand).Execute(row);
        (Adjustments.SelectedAdjustmentType, Adjustments.AdjustmentQuantity, Adjustments.TransferLocationName) = (type, quantity, to);
        Adjustments.SaveAdjustmentCommand.Execute(null);
        // The form closes only when the save succeeds, so this fails the test if validation
        // refused the adjustment.
        Assert.False(Adjustments.IsAddModalOpen);
    }

    /// <summary>
    /// Single throws when the row is missing or appears twice, which also catches a row hidden by
    /// the current tab, filter or page.
    /// </summary>
    private static StockLevelDisplayItem Level(StockLevelsViewModel levels, string product, string location) =>
        levels.PaginatedItems.Single(i => i.Name == product && i.LocationName == location);

    private static T Show<T>(Control page) where T : class
    {
        // Showing the page in a sized window lets its layout and bindings run; the cast fails if
        // the DataContext is not a T.
        var window = new Window { Width = 1400, Height = 900, Content = page };
        window.Show();
        window.UpdateLayout();
        return (T)page.DataContext!;
    }

    [AvaloniaFact]
    public void Products_are_added_edited_and_deleted_with_undo_and_need_a_name()
    {
        var data = NewCompany();
        data.Suppliers.Add(new Supplier { Id = "SUP-001", Name = "Acme Supply" });
        var page = Show<ProductsPageViewModel>(new ProductsPage { DataContext = new ProductsPageViewModel() });

        Products.OpenAddModal();
        // Saving with an empty name keeps the modal open with a name error and adds nothing.
        Products.SaveCommand.Execute(null);
        Assert.True(Products.IsModalOpen);
        Assert.Equal("Enter the product's name.", Products.NameError);
        Assert.Empty(data.Products);

        (Products.Name, Products.Sku, Products.CategoryName, Products.Supplier) = ("Blue Widget", "BW-1", "Widgets", data.Suppliers[0]);
        Products.SaveCommand.Execute(null);
        var row = Assert.Single(page.Products);
        // A product saved without choosing a type is listed with the type "Product".
        Assert.Equal(("Blue Widget", "BW-1", "Product", "Widgets", "Acme Supply"), (row.Name, row.Sku, row.ItemType, row.CategoryName, row.SupplierName));

        page.OpenEditModalCommand.Execute(row);
        // The edit modal is filled from the row, including the supplier object.
        Assert.Equal(("Blue Widget", "Widgets", "Acme Supply"), (Products.Name, Products.CategoryName, Products.Supplier?.Name));
        (Products.Name, Products.ItemType) = ("Blue Widget XL", "Service");
        Products.SaveCommand.Execute(null);
        Assert.Equal(("Blue Widget XL", "Service"), (page.Products[0].Name, page.Products[0].ItemType));
        // Undo restores the old name on the page's row, not only in the data.
        App.UndoRedoManager.Undo();
        Assert.Equal("Blue Widget", page.Products[0].Name);

        // The delete command waits on the confirm modal; confirming finishes it at once, so the
        // task is already complete.
        var delete = page.OpenDeleteConfirmCommand.ExecuteAsync(page.Products[0]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        Assert.True(delete.IsCompleted);
        Assert.Empty(page.Products);
        App.UndoRedoManager.Undo();
        Assert.Equal("Blue Widget", Assert.Single(page.Products).Name);
    }

    [AvaloniaFact]
    public void Adding_removing_and_setting_stock_change_levels_and_status()
    {
        NewCompany();
        // Blue Widget starts with 50 units, a reorder point of 10 and an overstock level of 100;
        // Red Gadget starts with 8 units and a reorder point of 5. The total is 50 + 8 = 58.
        AddProduct("Blue Widget", 50, reorderPoint: 10, overstock: 100);
        AddProduct("Red Gadget", 8, reorderPoint: 5);
        var levels = Show<StockLevelsViewModel>(new StockLevelsPage { DataContext = new StockLevelsViewModel() });
        Assert.Equal(("50", "In Stock"), (Level(levels, "Blue Widget", "Main Warehouse").InStock, Level(levels, "Blue Widget", "Main Warehouse").Status));
        Assert.Equal("58", levels.TotalUnits);

        // 50 + 60 = 110 passes the overstock level of 100. Removing 102 leaves 8, below the
        // reorder point of 10. Set replaces the count, so Red Gadget goes to 0.
        Adjust(levels, "Blue Widget", "Main Warehouse", "Add", "60");
        Assert.Equal(("110", "Overstock"), (Level(levels, "Blue Widget", "Main Warehouse").InStock, Level(levels, "Blue Widget", "Main Warehouse").Status));
        Adjust(levels, "Blue Widget", "Main Warehouse", "Remove", "102");
        Assert.Equal(("8", "Low Stock"), (Level(levels, "Blue Widget", "Main Warehouse").InStock, Level(levels, "Blue Widget", "Main Warehouse").Status));
        Adjust(levels, "Red Gadget", "Main Warehouse", "Set", "0");
        Assert.Equal(("0", "Out of Stock"), (Level(levels, "Red Gadget", "Main Warehouse").InStock, Level(levels, "Red Gadget", "Main Warehouse").Status));
        // One low-stock row (Blue Widget), one out-of-stock row (Red Gadget) and no overstock row
        // remain.
        Assert.Equal(("1", "1", "0"), (levels.LowStockCount, levels.OutOfStockCount, levels.OverstockCount));

        // Tab 1 lists only the low-stock row and leaves out the out-of-stock one; tab 0 is
        // restored so later lookups see every row.
        levels.SelectedTabIndex = 1;
        Assert.Equal("Blue Widget", Assert.Single(levels.PaginatedItems).Name);
        levels.SelectedTabIndex = 0;

        // Deleting an adjustment takes its change back out of the stock.
        var adjustments = Show<StockAdjustmentsPageViewModel>(new StockAdjustmentsPage { DataContext = new StockAdjustmentsPageViewModel() });
        // Opening stock is not counted as an adjustment. That leaves three adjustments, 60 added,
        // 110 removed (102 plus the 8 cleared by Set to 0) and a net change of 60 − 110 = −50.
        Assert.Equal(("3", "60", "110", "-50"), (adjustments.StatTotalAdjustments, adjustments.StatTotalAdded, adjustments.StatTotalRemoved, adjustments.StatNetChange));
        var removal = adjustments.Adjustments.Single(a => a.ChangeInQuantityDisplay == "-102");
        adjustments.ViewAdjustmentCommand.Execute(removal);
        // The stored adjustment keeps the quantity before and after it, 110 down to 8.
        Assert.Equal(("110", "8"), (Adjustments.ViewingAdjustment!.PreviousQuantityDisplay, Adjustments.ViewingAdjustment.NewQuantityDisplay));
        // Confirming runs the deletion straight away, so the task is not awaited. The 102 units go
        // back, which makes 110 and Overstock again.
        _ = adjustments.DeleteAdjustmentCommand.ExecuteAsync(removal);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        Assert.Equal(("110", "Overstock"), (Level(levels, "Blue Widget", "Main Warehouse").InStock, Level(levels, "Blue Widget", "Main Warehouse").Status));
        levels.Cleanup();
        adjustments.Cleanup();
    }

    [AvaloniaFact]
    public void Transfer_moves_stock_to_another_location()
    {
        var data = NewCompany();
        AddProduct("Red Gadget", 8, reorderPoint: 2);
        var page = new StockLevelsPage { DataContext = new StockLevelsViewModel() };
        var levels = Show<StockLevelsViewModel>(page);

        // Moving 3 of the 8 units creates a Shop Floor row: 5 stay, 3 arrive, and the total stays
        // 8.
        Adjust(levels, "Red Gadget", "Main Warehouse", StockAdjustmentsModalsViewModel.TransferType, "3", to: "Shop Floor");
        Assert.Equal("5", Level(levels, "Red Gadget", "Main Warehouse").InStock);
        Assert.Equal("3", Level(levels, "Red Gadget", "Shop Floor").InStock);
        Assert.Equal("8", levels.TotalUnits);
        // Both sides of the transfer are stored under one shared reference.
        Assert.Single(data.StockAdjustments.Select(a => a.Reference).Distinct());

        // The filter shows one location's rows, with its count on the table; clearing it shows all again.
        levels.OpenFilterModalCommand.Execute(null);
        // The location filter takes effect only when ApplyFiltersCommand runs.
        levels.FilterLocation = "Shop Floor";
        levels.ApplyFiltersCommand.Execute(null);
        Assert.Equal("3", Assert.Single(levels.PaginatedItems).InStock);
        // The count badge is read from the DravonexTable control found in the live visual tree of
        // the page.
        Assert.Equal(1, page.GetVisualDescendants().OfType<DravonexTable>().Single().FilterCount);
        levels.ClearFiltersCommand.Execute(null);
        // Clearing brings back both location rows and resets the active filter count to 0.
        Assert.Equal((2, 0), (levels.PaginatedItems.Count, levels.ActiveFilterCount));

        // The same location again is refused.
        levels.TransferStockCommand.Execute(Level(levels, "Red Gadget", "Shop Floor"));
        (Adjustments.AdjustmentQuantity, Adjustments.TransferLocationName) = ("1", "shop floor");
        // Location names are compared without regard to case, so "shop floor" counts as the source
        // location. The save is refused and the form stays open with a message.
        Adjustments.SaveAdjustmentCommand.Execute(null);
        Assert.True(Adjustments.IsAddModalOpen);
        Assert.NotNull(Adjustments.ValidationMessage);
        levels.Cleanup();
    }

    [AvaloniaFact]
    public void Adjustment_form_refuses_a_missing_item_and_a_bad_quantity()
    {
        var data = NewCompany();
        var levels = Show<StockLevelsViewModel>(new StockLevelsPage { DataContext = new StockLevelsViewModel() });
        levels.OpenAddModalCommand.Execute(null);
        // With no products the item list is empty.
        Assert.Empty(Adjustments.InventoryItemOptions);
        var window = new MainWindow();
        window.Show();
        // The navigate command switches the main window's page host to the products page.
        Adjustments.NavigateToInventoryCommand.Execute(null);
        Assert.IsType<ProductsPage>(window.FindControl<ContentControl>("PageHost")!.Content);
        levels.OpenAddModalCommand.Execute(null);
        // "abc" is not a number and no item is chosen, so both errors show and the form stays
        // open.
        Adjustments.AdjustmentQuantity = "abc";
        Adjustments.SaveAdjustmentCommand.Execute(null);
        Assert.True(Adjustments.HasItemError && Adjustments.HasQuantityError && Adjustments.IsAddModalOpen);

        AddProduct("Blue Widget", 4, reorderPoint: 1);
        levels.OpenAddModalCommand.Execute(null);
        Adjustments.SelectedInventoryItem = Assert.Single(Adjustments.InventoryItemOptions);
        (Adjustments.SelectedAdjustmentType, Adjustments.AdjustmentQuantity) = ("Remove", "0");
        // Removing 0 leaves the preview at 4 → 4. The save is still refused on quantity, so zero
        // is not accepted, and no adjustment is stored.
        Assert.Equal(("4", "4"), (Adjustments.CurrentStockDisplay, Adjustments.NewStockDisplay));
        Adjustments.SaveAdjustmentCommand.Execute(null);
        Assert.False(Adjustments.HasItemError);
        Assert.True(Adjustments.HasQuantityError);
        Assert.Empty(data.StockAdjustments);
        levels.Cleanup();
    }

    [AvaloniaFact]
    public void Adjustments_filter_by_product_type_and_date()
    {
        var data = NewCompany();
        AddProduct("Blue Widget", 10, reorderPoint: 1);
        AddProduct("Red Gadget", 10, reorderPoint: 1);
        // This stock view model is never shown, yet its rows are filled without a window, which is
        // all Adjust needs.
        var levels = new StockLevelsViewModel();
        Adjust(levels, "Blue Widget", "Main Warehouse", "Add", "5");
        Adjust(levels, "Blue Widget", "Main Warehouse", "Remove", "2");
        Adjust(levels, "Red Gadget", "Main Warehouse", "Add", "1");
        // Moves the first adjustment, the +5 on Blue Widget, to a fixed day so the end-date filter
        // below can tell it apart.
        data.StockAdjustments[0].Date = new DateTime(2026, 1, 15, 9, 0, 0);
        var page = Show<StockAdjustmentsPageViewModel>(new StockAdjustmentsPage { DataContext = new StockAdjustmentsPageViewModel() });

        page.FilterStockAdjustmentsCommand.Execute(null);
        Adjustments.FilterSelectedProduct = Adjustments.ProductOptions.Single(p => p.Name == "Blue Widget");
        Adjustments.ApplyFiltersCommand.Execute(null);
        Assert.Equal(2, page.Adjustments.Count);
        // The product filter keeps Blue Widget's +5 and −2 and counts as one filter.
        Assert.Equal(1, page.TableActiveFilterCount);

        page.FilterStockAdjustmentsCommand.Execute(null);
        Adjustments.FilterAdjustmentType = "Add";
        // The filter form keeps the product filter, so type and end date add to it, making three
        // filters. The end date is midnight, yet the +5 at nine that morning still passes, so the
        // end date covers the whole day. The −2 fails on type.
        Adjustments.FilterEndDate = new DateTimeOffset(new DateTime(2026, 1, 15));
        Adjustments.ApplyFiltersCommand.Execute(null);
        Assert.Equal("+5", Assert.Single(page.Adjustments).ChangeInQuantityDisplay);
        Assert.Equal(3, page.TableActiveFilterCount);

        page.ClearAllStockAdjustmentFiltersCommand.Execute(null);
        Assert.Equal(3, page.Adjustments.Count);
        // Status tab 2 lists only removals, here the −2.
        page.SelectedStatusIndex = 2;
        Assert.Equal("-2", Assert.Single(page.Adjustments).ChangeInQuantityDisplay);
        levels.Cleanup();
        page.Cleanup();
    }
}
