/*
 * Tests quotes through the page view model and the app-wide QuoteModalsViewModel. The form refuses
 * bad input, and a saved quote appears as a page row. Sending, accepting and converting change the
 * row's flags and create a linked invoice, with undo checked along the way. Each test starts from
 * a company with customers, built by the invoice tests, and clears the shared filters first. After
 * editing quotes straight in the company data, the test calls ClearFilters before reading the
 * rows.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Controls;
using ZentaVia.Core.Models.Quotes;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class QuotesTests
{
    private static QuoteModalsViewModel Modals => App.QuoteModalsViewModel;

    private static (QuotesPageViewModel Page, Window Window) ShowPage()
    {
        InvoicesTests.CompanyWithCustomers();
        // The modal view model lives across tests, so filters from an earlier test are cleared
        // here.
        Modals.ClearFilters();
        var page = new QuotesPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new QuotesPage { DataContext = page } };
        window.Show();
        return (page, window);
    }

    /// <summary>
    /// The customer argument indexes Form.Customers, and the valid-until date is today plus
    /// validDays. With the line's default quantity the total equals the price, so 900 shows as
    /// "$900.00".
    /// </summary>
    private static void CreateQuote(int customer, decimal price, int validDays = 30)
    {
        Modals.OpenAddModal();
        (Modals.Form.Customer, Modals.Form.DueDate) = (Modals.Form.Customers[customer], DateTime.Today.AddDays(validDays));
        (Modals.Form.Lines[0].Description, Modals.Form.Lines[0].UnitPrice) = ("Kitchen plan", price);
        Modals.SaveCommand.Execute(null);
    }

    /// <summary>
    /// Reads the stored model directly, by creation order.
    /// </summary>
    private static Quote Quote(int index) => App.CompanyManager.CompanyData!.Quotes[index];

    [AvaloniaFact]
    public void New_quote_is_refused_without_a_line_then_shown_and_edited()
    {
        var (page, window) = ShowPage();
        Modals.OpenAddModal();
        Modals.Form.Customer = Modals.Form.Customers[0];
        Modals.Form.DueDate = DateTime.Today.AddDays(-1);
        // A valid-until date before the quote date and a form with no filled line are both
        // refused, and the form stays open.
        Modals.SaveCommand.Execute(null);
        Assert.True(Modals.IsFormOpen);
        Assert.Equal("Valid until cannot be before Date.", Modals.Form.DateError);
        Assert.NotNull(Modals.Form.LinesError);

        CreateQuote(0, 900);
        window.UpdateLayout();
        var row = Assert.Single(page.PagedQuotes);
        // A new quote is a draft numbered QUO-001; a draft can be edited but not converted.
        Assert.Equal(("QUO-001", "Alice Martin", "Draft", "$900.00", true, false), (row.Id, row.CustomerName, row.Status, row.TotalFormatted, row.CanEdit, row.CanConvert));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "QUO-001");

        page.EditQuoteCommand.Execute(row);
        Modals.Form.Lines[0].Quantity = 2;
        Modals.SaveCommand.Execute(null);
        // Doubling the quantity takes the 900 total to 1,800; undo brings the stored total back to
        // 900.
        Assert.Equal("$1,800.00", page.PagedQuotes[0].TotalFormatted);
        App.UndoRedoManager.Undo();
        Assert.Equal(900, Quote(0).Total);
    }

    [AvaloniaFact]
    public Task Sending_accepting_and_converting_makes_one_linked_invoice() => InvoicesTests.WithMailFolder(async mail =>
    {
        var (page, _) = ShowPage();
        CreateQuote(0, 400);
        await page.SendQuoteCommand.ExecuteAsync(page.PagedQuotes[0]);
        // Sending writes one message that names the quote's PDF and moves the quote to Sent.
        Assert.Contains("QUO-001.pdf", File.ReadAllText(Assert.Single(Directory.GetFiles(mail, "*.eml"))));
        Assert.Equal("Sent", page.PagedQuotes[0].Status);

        page.MarkAsAcceptedCommand.Execute(page.PagedQuotes[0]);
        Modals.OpenView("QUO-001");
        // An accepted quote can no longer be sent but can be converted.
        Assert.Equal(("Quote QUO-001", false), (Modals.ViewTitle, Modals.CanSendViewed));
        Assert.Equal((1, false, true), (page.AcceptedCount, page.PagedQuotes[0].CanSend, page.PagedQuotes[0].CanConvert));
        page.ConvertToInvoiceCommand.Execute(page.PagedQuotes[0]);
        var invoice = Assert.Single(App.CompanyManager.CompanyData!.Invoices);
        // The invoice takes the next invoice number, links back to the quote and keeps its 400
        // total.
        Assert.Equal(("INV-001", "QUO-001", 400m), (invoice.Id, invoice.QuoteId, invoice.Total));
        Assert.Equal(("INV-001", true, false), (page.PagedQuotes[0].ConvertedInvoiceId, page.PagedQuotes[0].HasInvoice, page.PagedQuotes[0].CanConvert));
        // A converted quote cannot be converted again, so a second call returns null.
        Assert.Null(Modals.ConvertToInvoice("QUO-001"));

        page.ViewInvoiceCommand.Execute("INV-001");
        Assert.True(App.InvoiceModalsViewModel.IsViewOpen);
        Assert.Equal("Invoice INV-001", App.InvoiceModalsViewModel.ViewTitle);
        // Undoing the conversion removes the invoice and allows conversion again.
        App.UndoRedoManager.Undo();
        Assert.Empty(App.CompanyManager.CompanyData!.Invoices);
        Assert.True(page.PagedQuotes[0].CanConvert);
    });

    [AvaloniaFact]
    public async Task Tabs_cards_filter_and_delete_with_undo()
    {
        var (page, window) = ShowPage();
        // Creates four quotes: QUO-001 for the first customer, valid for three days; QUO-002 and
        // QUO-003 for the second customer; QUO-004 for the first customer.
        CreateQuote(0, 100, validDays: 3);
        CreateQuote(1, 200);
        CreateQuote(1, 300);
        CreateQuote(0, 50);
        Quote(3).ExpiryDate = DateTime.Today.AddDays(-1);
        Modals.ClearFilters();
        // A quote past its expiry shows as Expired and can no longer be sent.
        Assert.Equal(("Expired", false), (page.PagedQuotes[3].Status, page.PagedQuotes[3].CanSend));
        App.CompanyManager.CompanyData!.Quotes.RemoveAt(3);
        Quote(1).Status = QuoteStatus.Sent;
        Modals.SetOutcome("QUO-003", QuoteStatus.Declined);
        // Open counts the draft QUO-001 and the sent QUO-002; QUO-003 is declined. QUO-001, with
        // three days left, is the one quote expiring soon.
        Assert.Equal((2, 0, 1, 1), (page.OpenQuotesCount, page.AcceptedCount, page.DeclinedCount, page.ExpiringSoonCount));
        Assert.Equal(["2", "0", "1", "1"], window.GetVisualDescendants().OfType<StatCard>().Select(c => c.Value));

        page.SelectedTabIndex = 1;
        // Tab 1 lists only the draft and tab 2 only the sent quote.
        Assert.Equal(["QUO-001"], page.PagedQuotes.Select(q => q.Id));
        page.SelectedTabIndex = 2;
        Assert.Equal(["QUO-002"], page.PagedQuotes.Select(q => q.Id));
        page.SelectedTabIndex = 0;
        Modals.OpenFilter();
        Modals.FilterCustomer = Modals.FilterCustomers[1];
        Modals.ApplyFilterCommand.Execute(null);
        Assert.Equal(1, page.FilterCount);
        Assert.Equal(["QUO-002", "QUO-003"], page.PagedQuotes.Select(q => q.Id));
        page.ClearFiltersCommand.Execute(null);
        Assert.Equal(3, page.PagedQuotes.Count);

        // Deleting QUO-001 leaves QUO-002 and QUO-003; undo restores all three.
        var delete = page.DeleteQuoteCommand.ExecuteAsync(page.PagedQuotes[0]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["QUO-002", "QUO-003"], page.PagedQuotes.Select(q => q.Id));
        App.UndoRedoManager.Undo();
        Assert.Equal(3, page.PagedQuotes.Count);
    }
}
