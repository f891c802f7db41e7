/*
 * Headless UI tests for sales. CompanyWith adds two customers and two products directly, then
 * saves one sale per given quantity through the shared revenue modal, each for the first customer
 * and first product with tax 1. ShowPage puts the revenue page in a laid-out window so rows and
 * commands are read from the shown page. The tests check totals, the form's validation and
 * clamping, the links between sales and invoices, the locks that block delete and edit, status
 * changes, and undo of each.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Modals;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class RevenueTests
{
    private static RevenueModalsViewModel Modals => App.RevenueModalsViewModel;

    /// <summary>A company with two customers and two products, and one sale per quantity given.</summary>
    private static void CompanyWith(params int[] quantities)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        var data = App.CompanyManager.CompanyData!;
        data.Customers.AddRange([new Customer { Id = "CUS-001", Name = "Alice Brown" }, new Customer { Id = "CUS-002", Name = "Bob Smith" }]);
        data.Products.AddRange([new Product { Id = "PRD-001", Name = "Coffee Beans", UnitPrice = 12.5m }, new Product { Id = "PRD-002", Name = "Tea Box", UnitPrice = 8 }]);
        foreach (var quantity in quantities)
        {
            Modals.OpenAddModal();
            Modals.SelectedCustomer = Modals.Customers[0];
            Modals.LineItems[0].SelectedProduct = Modals.Products[0];
            Modals.LineItems[0].Quantity = quantity;
            Modals.Tax = 1;
            // Each saved sale totals quantity × 12.50 + 1 tax, so quantity 2 gives 26 and quantity
            // 1 gives 13.50.
            Modals.SaveCommand.Execute(null);
        }
    }

    private static (RevenuePageViewModel Page, Window Window) ShowPage()
    {
        var page = new RevenuePageViewModel();
        var window = new Window { Width = 1600, Height = 900, Content = new RevenuePage { DataContext = page } };
        window.Show();
        window.UpdateLayout();
        return (page, window);
    }

    private static string[] Ids(RevenuePageViewModel page) => page.Revenue.Select(r => r.Id).ToArray();

    [AvaloniaFact]
    public async Task Add_edit_duplicate_and_delete_are_shown_saved_and_undone()
    {
        CompanyWith(2, 1);
        var (page, window) = ShowPage();
        var data = App.CompanyManager.CompanyData!;
        Assert.Equal(["REV-001", "REV-002"], Ids(page));
        Assert.Equal(26m, data.Revenues[0].Total);
        var rowTexts = window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Classes.Contains("table-rows"))
            .GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Alice Brown", rowTexts);
        Assert.Contains("$26.00", rowTexts);
        // Customer history lists each of that customer's sales with its id and product name.
        Assert.Equal(["Revenue REV-001: Coffee Beans", "Revenue REV-002: Coffee Beans"],
            CustomerModalsViewModel.History(data.Customers[0]).Select(h => h.Description));

        // An edit saved through the form keeps this currency, as asserted below.
        data.Revenues[0].OriginalCurrency = "EUR";
        page.EditCommand.Execute(page.Revenue[0]);
        Assert.Equal("Coffee Beans", Modals.LineItems[0].SelectedProduct?.Name);
        Modals.SelectedCustomer = Modals.Customers[1];
        Modals.AddLineItemCommand.Execute(null);
        Modals.LineItems[1].SelectedProduct = Modals.Products[1];
        Modals.SaveCommand.Execute(null);
        // The edited sale has 2 × 12.50, plus the added Tea Box at 8 with quantity 1 by default,
        // plus 1 tax, which makes 34. It now belongs to the second customer.
        Assert.Equal(("CUS-002", 34m, "EUR"), (data.Revenues[0].CustomerId, data.Revenues[0].Total, data.Revenues[0].OriginalCurrency));
        Assert.Equal((" +1 more", "Bob Smith"), (page.Revenue[0].ProductSuffix, page.Revenue[0].CustomerName));
        App.UndoRedoManager.Undo();
        // One undo reverses the whole edit, customer and total together.
        Assert.Equal(("CUS-001", 26m), (data.Revenues[0].CustomerId, data.Revenues[0].Total));

        page.DuplicateCommand.Execute(page.Revenue[0]);
        Assert.Equal(["REV-001", "REV-002", "REV-003"], Ids(page));
        Assert.Equal(26m, data.Revenues[2].Total);
        // The duplicate gets the next id and the same total, and it is already saved to the
        // company file.
        Assert.Contains("REV-003", File.ReadAllText(App.CompanyManager.FilePath!));

        // Delete waits on the confirm modal, so it is started, checked open, confirmed, then
        // awaited. Undo puts the sale back in its middle position.
        var delete = page.DeleteCommand.ExecuteAsync(page.Revenue[1]);
        Assert.True(App.ConfirmModalViewModel.IsOpen);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["REV-001", "REV-003"], Ids(page));
        App.UndoRedoManager.Undo();
        Assert.Equal(["REV-001", "REV-002", "REV-003"], Ids(page));
    }

    [AvaloniaFact]
    public void The_form_requires_a_product_and_a_customer_and_keeps_quantity_and_price_in_range()
    {
        CompanyWith();
        Modals.OpenAddModal();
        Modals.SaveCommand.Execute(null);
        Assert.True(Modals.IsModalOpen);
        Assert.True(Modals.LineItems[0].HasProductError);
        Assert.Equal("Please select a customer.", Modals.CustomerError);
        Assert.Empty(App.CompanyManager.CompanyData!.Revenues);

        var line = Modals.LineItems[0];
        line.SelectedProduct = Modals.Products[1];
        // Choosing a product clears its error and copies its unit price, which is 8 for the second
        // product.
        Assert.Equal((false, 8m), (line.HasProductError, line.UnitPrice));
        line.Quantity = 0;
        line.UnitPrice = -5;
        // Out-of-range entries are clamped rather than refused: quantity 0 becomes 1 and a
        // negative price becomes 0. A fractional quantity is rounded to a whole one, so 2.6
        // becomes 3.
        Assert.Equal((1m, 0m), (line.Quantity, line.UnitPrice));
        line.Quantity = 2.6m;
        Assert.Equal(3m, line.Quantity);

        // Creating a product from a line opens the product modal. Saving it there puts the new
        // product on that line.
        Modals.CreateProductCommand.Execute(line);
        App.ProductModalsViewModel.Name = "Mug";
        App.ProductModalsViewModel.SaveCommand.Execute(null);
        Assert.Equal("Mug", line.SelectedProduct?.Name);

        var view = new Window { Content = new RevenueFormModal { DataContext = Modals } };
        view.Show();
        view.UpdateLayout();
        Assert.Single(view.GetVisualDescendants().OfType<RevenueModals>());
    }

    [AvaloniaFact]
    public async Task Invoiced_revenue_is_not_deleted_and_locked_revenue_is_not_edited()
    {
        CompanyWith(1, 2);
        var data = App.CompanyManager.CompanyData!;
        var invoiceId = Modals.CreateInvoice("REV-001");
        data.Revenues[1].IsLocked = true;
        var (page, _) = ShowPage();
        // The sale just invoiced can no longer be invoiced again.
        Assert.False(page.Revenue[0].CanCreateInvoice);

        page.Revenue[0].IsSelected = page.Revenue[1].IsSelected = true;
        page.UpdateSelection();
        // The selection holds an invoiced sale and a locked one. The delete is refused outright,
        // with no confirm and nothing removed, and the notice names both.
        await page.DeleteSelectedCommand.ExecuteAsync(null);
        Assert.False(App.ConfirmModalViewModel.IsOpen);
        Assert.Equal(2, data.Revenues.Count);
        Assert.Contains("REV-001, REV-002", Modals.Notice);

        page.EditCommand.Execute(page.Revenue[1]);
        // A locked sale does not open in the form, and the notice says why.
        Assert.False(Modals.IsModalOpen);
        Assert.Contains("locked", Modals.Notice);
        Assert.NotNull(invoiceId);
    }

    [AvaloniaFact]
    public void Creating_an_invoice_links_the_revenue_and_the_invoice()
    {
        CompanyWith(2);
        var data = App.CompanyManager.CompanyData!;
        data.Revenues[0].Shipping = 5;
        var (page, _) = ShowPage();
        page.CreateInvoiceCommand.Execute(page.Revenue[0]);

        var invoice = Assert.Single(data.Invoices);
        Assert.Equal((invoice.Id, "REV-001"), (data.Revenues[0].InvoiceId, invoice.RevenueId));
        // The invoice takes the sale's customer and its full total, which here includes 5 of
        // shipping.
        Assert.Equal(("CUS-001", data.Revenues[0].Total), (invoice.CustomerId, invoice.Total));
        Assert.Equal((invoice.Id, "Invoiced", false), (page.Revenue[0].InvoiceId, page.Revenue[0].Status, page.Revenue[0].IsPaid));

        // One undo removes the invoice and clears the sale's link to it.
        App.UndoRedoManager.Undo();
        Assert.Empty(data.Invoices);
        Assert.Null(data.Revenues[0].InvoiceId);
    }

    [AvaloniaFact]
    public void Accept_lost_damaged_and_returned_change_the_status_and_undo()
    {
        CompanyWith(1);
        var data = App.CompanyManager.CompanyData!;
        data.Revenues[0].IsPendingAcceptance = true;
        var (page, _) = ShowPage();
        Assert.Equal("Pending", page.Revenue[0].Status);
        page.AcceptRecurringCommand.Execute(page.Revenue[0]);
        Assert.Equal("Completed", page.Revenue[0].Status);
        page.MarkAsLostDamagedCommand.Execute(page.Revenue[0]);
        // While marked lost or damaged the sale cannot be marked returned, so the mark is undone
        // first.
        Assert.Equal(("Lost/Damaged", false), (page.Revenue[0].Status, page.Revenue[0].CanMarkAsReturned));
        page.UndoLostDamagedCommand.Execute(page.Revenue[0]);
        page.MarkAsReturnedCommand.Execute(page.Revenue[0]);
        Assert.Equal("Returned", page.Revenue[0].Status);
        // Undo reverses only the last step, the return, which leaves the accepted status.
        App.UndoRedoManager.Undo();
        Assert.Equal("Completed", page.Revenue[0].Status);
    }
}
