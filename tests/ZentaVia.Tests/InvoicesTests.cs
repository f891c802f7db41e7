/*
 * Exercises invoicing through the shared App.InvoiceModalsViewModel and an InvoicesPageViewModel,
 * usually with the page shown in a headless window. ShowPage and CompanyWithCustomers open a new
 * company with two customers, and CreateInvoice fills and saves the New Invoice form. Assertions
 * then read both the page rows and the stored Invoice objects. The tests cover form validation,
 * sending into a mail pickup folder, payments, refunds and their ledger postings, duplicating and
 * deleting with undo, recurring invoices, and the template designer, which is checked through
 * rendered PNG and PDF output.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SkiaSharp;
using Xunit;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Services;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class InvoicesTests
{
    /// <summary>
    /// One shared modals view model; each test reopens the form through it.
    /// </summary>
    private static InvoiceModalsViewModel Modals => App.InvoiceModalsViewModel;

    /// <summary>A new company with two customers and the page as the main window shows it.</summary>
    private static (InvoicesPageViewModel Page, Window Window) ShowPage()
    {
        // Called before the page is constructed, so the page starts on the new company.
        CompanyWithCustomers();
        var page = new InvoicesPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new InvoicesPage { DataContext = page } };
        window.Show();
        return (page, window);
    }

    /// <summary>A new company with two customers, the first with an e-mail address.</summary>
    internal static void CompanyWithCustomers()
    {
        // Internal so other test classes can reuse it; Alice gets the only e-mail address, which
        // the sending test relies on.
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        App.CompanyManager.CompanyData!.Customers.AddRange([
            new Customer { Id = "CUS-001", Name = "Alice Martin", Email = "alice@example.test" },
            new Customer { Id = "CUS-002", Name = "Bob Stone" }]);
    }

    /// <summary>Runs with mail written to a new pickup folder.</summary>
    internal static async Task WithMailFolder(Func<string, Task> run)
    {
        var mail = TestApp.NewFolder();
        // ZENTAVIA_SMTP_PICKUP_DIR sends mail into this folder so it can be read back as .eml
        // files; clearing the variable in finally keeps later tests from writing there.
        Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR", mail);
        try
        {
            await run(mail);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR", null);
        }
    }

    /// <summary>Fills the New Invoice form for a customer with one line and saves it.</summary>
    private static void CreateInvoice(int customer, decimal price, decimal taxRate = 0)
    {
        // The customer is an index into the form's customer list: 0 is Alice, 1 is Bob.
        Modals.OpenAddModal();
        Modals.Form.Customer = Modals.Form.Customers[customer];
        (Modals.Form.Lines[0].Description, Modals.Form.Lines[0].UnitPrice, Modals.Form.TaxRate) = ("Design work", price, taxRate);
        Modals.SaveCommand.Execute(null);
    }

    /// <summary>
    /// Reads the stored invoice rather than the page row, so status, totals and dates are checked
    /// as stored.
    /// </summary>
    private static Invoice Invoice(int index) => App.CompanyManager.CompanyData!.Invoices[index];

    [AvaloniaFact]
    public void New_invoice_is_refused_without_customer_or_lines_then_saved_as_a_draft_row()
    {
        var (page, window) = ShowPage();
        Modals.OpenAddModal();
        // Saving an empty form keeps it open, sets errors for the customer and the lines, and
        // stores nothing.
        Modals.SaveCommand.Execute(null);
        Assert.True(Modals.IsFormOpen);
        Assert.Equal("Choose a customer.", Modals.Form.CustomerError);
        Assert.NotNull(Modals.Form.LinesError);
        Assert.Empty(App.CompanyManager.CompanyData!.Invoices);

        // 1000 at a 13% tax rate totals 1000 × 1.13 = $1,130.00, and the first invoice is numbered
        // INV-001.
        CreateInvoice(0, 1000, 13);
        Assert.False(Modals.IsFormOpen);
        // Forcing layout puts the row's customer name in the visual tree before it is searched
        // for.
        window.UpdateLayout();
        var row = Assert.Single(page.Invoices);
        Assert.Equal(("INV-001", "Alice Martin", "Draft", "$1,130.00", true), (row.Id, row.CustomerDisplayName, row.Status, row.Total, row.CanContinue));
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Alice Martin");

        // Continue reopens the draft, and doubling the quantity doubles the total to 2260.
        page.ContinueInvoiceCommand.Execute(row);
        Modals.Form.Lines[0].Quantity = 2;
        Modals.SaveCommand.Execute(null);
        Assert.Equal(2260, Invoice(0).Total);
    }

    [AvaloniaFact]
    public Task Sending_mails_the_pdf_to_the_customer_and_marks_it_sent() => WithMailFolder(async mail =>
    {
        var (page, _) = ShowPage();
        CreateInvoice(1, 50);
        // Bob has no e-mail, so sending returns an error message, while a successful send returns
        // null.
        Assert.Equal("The customer has no e-mail address.", await Modals.SendAsync("INV-001"));
        CreateInvoice(0, 500);
        Assert.Null(await Modals.SendAsync("INV-002"));

        // A single .eml in the folder shows that the failed send wrote nothing.
        var eml = File.ReadAllText(Assert.Single(Directory.GetFiles(mail, "*.eml")));
        Assert.Contains("To: alice@example.test", eml);
        Assert.Contains("INV-002.pdf", eml);
        Assert.Contains("application/pdf", eml);
        Assert.Equal(InvoiceStatus.Sent, Invoice(1).Status);
        Assert.True(page.Invoices.Single(i => i.Id == "INV-002").CanRecordPayment);
    });

    [AvaloniaFact]
    public async Task Payments_change_the_status_up_to_paid_and_a_refund_is_undoable()
    {
        var (page, _) = ShowPage();
        CreateInvoice(0, 300);
        // MarkSent moves the invoice past Draft. A due date of yesterday makes it overdue, then
        // today makes it current again before payments start.
        InvoiceRules.MarkSent(Invoice(0), "alice@example.test");
        Invoice(0).DueDate = DateTime.Today.AddDays(-1);
        Assert.Equal(InvoiceStatus.Overdue, Invoice(0).CurrentStatus(DateTime.Today));
        Invoice(0).DueDate = DateTime.Today;

        Modals.OpenPaymentModal("INV-001");
        // The payment amount defaults to the balance owed.
        Assert.Equal(300, Modals.PaymentAmount);
        Modals.PaymentAmount = 301;
        Modals.SavePaymentCommand.Execute(null);
        // 301 is over the 300 owed, so the payment is refused with this message.
        Assert.Equal("The amount is more than the balance owed.", Modals.PaymentError);
        Modals.PaymentAmount = 100;
        Modals.SavePaymentCommand.Execute(null);
        Assert.Equal("Partially Paid", page.Invoices[0].Status);
        // Reopening defaults to the remaining 200, which pays the invoice off.
        Modals.OpenPaymentModal("INV-001");
        Modals.SavePaymentCommand.Execute(null);
        Assert.Equal(("Paid", false, true), (page.Invoices[0].Status, page.Invoices[0].CanRecordPayment, page.Invoices[0].CanRefund));

        // The refund waits on the confirm modal, so it is started, confirmed and only then
        // awaited.
        var refund = page.RefundInvoiceCommand.ExecuteAsync(page.Invoices[0]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await refund;
        Assert.Equal((InvoiceStatus.Refunded, 300m), (Invoice(0).Status, Invoice(0).RefundedAmount));
        // After the refund, cash, sales and receivables each net to zero, so the refund reverses
        // the sale and its payments in the books.
        var books = Ledger.Postings(App.CompanyManager.CompanyData!, DateTime.Today);
        Assert.Equal((0m, 0m, 0m), (Ledger.Balance(books, Ledger.Cash, DateTime.Today), Ledger.Balance(books, Ledger.Sales, DateTime.Today),
            Ledger.Balance(books, Ledger.Receivables, DateTime.Today)));
        // Undoing the refund puts the invoice back to Paid.
        App.UndoRedoManager.Undo();
        Assert.Equal("Paid", page.Invoices[0].Status);

        Modals.OpenHistoryModal("INV-001");
        // History lists the newest entry first, and the undone refund leaves no entry.
        Assert.Equal(["Payment recorded", "Payment recorded", "Sent", "Created"], Modals.HistoryItems.Select(h => h.Action));
    }

    [AvaloniaFact]
    public async Task Duplicate_makes_a_new_draft_and_delete_is_undone()
    {
        var (page, _) = ShowPage();
        CreateInvoice(0, 80);
        // The invoice is paid in full before duplicating, so the copy shows that payments are not
        // carried over.
        InvoiceRules.RecordPayment(Invoice(0), 80, DateTime.Today, "");
        page.DuplicateInvoiceCommand.Execute(page.Invoices[0]);
        Assert.Equal(["INV-001", "INV-002"], page.Invoices.Select(i => i.Id));
        Assert.Equal((InvoiceStatus.Draft, 80m, 0), (Invoice(1).Status, Invoice(1).Total, Invoice(1).Payments.Count));

        // Delete waits on the confirm modal, like the refund.
        var delete = page.DeleteInvoiceCommand.ExecuteAsync(page.Invoices[0]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["INV-002"], page.Invoices.Select(i => i.Id));
        App.UndoRedoManager.Undo();
        Assert.Equal(["INV-001", "INV-002"], page.Invoices.Select(i => i.Id));
    }

    [AvaloniaFact]
    public void Recurring_invoice_makes_due_drafts_unless_paused()
    {
        var (page, _) = ShowPage();
        Modals.OpenAddRecurringModal();
        (Modals.RecurringName, Modals.Form.Customer, Modals.Form.Date, Modals.Form.DueDate) = ("Retainer", Modals.Form.Customers[0], DateTime.Today.AddMonths(-2), DateTime.Today.AddMonths(-2).AddDays(14));
        (Modals.Form.Lines[0].Description, Modals.Form.Lines[0].UnitPrice) = ("Support", 200);
        // A start date two months back makes saving generate the drafts that are already due.
        Modals.SaveCommand.Execute(null);

        var data = App.CompanyManager.CompanyData!;
        // Three drafts, each due 14 days after issue, as the form's dates set.
        Assert.Equal(3, data.Invoices.Count);
        Assert.All(data.Invoices, i => Assert.Equal((InvoiceStatus.Draft, "REC-001", 14), (i.Status, i.RecurringInvoiceId, (i.DueDate - i.IssueDate).Days)));
        var row = Assert.Single(page.RecurringInvoices);
        // The row's date is a month from today.
        Assert.Equal(("Retainer", "INV-003", DateFormatService.Format(DateTime.Today.AddMonths(1))), (row.Header, row.InvoiceNumber, row.Date));

        page.TogglePauseCommand.Execute(row);
        Assert.True(page.RecurringInvoices[0].IsPaused);
        // Months up to three ahead would be due, but a paused template generates nothing, and
        // resuming gives three drafts.
        Assert.Empty(InvoiceRules.GenerateDue(data, DateTime.Today.AddMonths(3)));
        page.TogglePauseCommand.Execute(page.RecurringInvoices[0]);
        Assert.Equal(3, InvoiceRules.GenerateDue(data, DateTime.Today.AddMonths(3)).Count);
    }

    [AvaloniaFact]
    public void The_active_template_and_its_edited_colour_draw_the_invoice()
    {
        ShowPage();
        CreateInvoice(0, 10);
        var designer = App.InvoiceTemplateDesignerViewModel;
        designer.Open();
        // Templates[2] is TPL-003; making it active makes TemplateFor pick it for the invoice.
        designer.SetActiveTemplateCommand.Execute(designer.Templates[2]);
        Assert.Equal("TPL-003", InvoiceRules.TemplateFor(App.CompanyManager.CompanyData!, Invoice(0)).Id);
        // The pixel at (5, 5) lies in the header band, so its colour is the template's header
        // colour.
        Assert.Equal(SKColor.Parse("#059669"), HeaderPixel());

        designer.EditTemplateCommand.Execute(designer.Templates[2]);
        // A colour name is refused with an error, while a hex value saves and redraws the header.
        designer.EditHeaderColor = "dark red";
        designer.SaveTemplateCommand.Execute(null);
        Assert.NotNull(designer.EditError);
        designer.EditHeaderColor = "#AA2200";
        designer.SaveTemplateCommand.Execute(null);
        Assert.Equal(SKColor.Parse("#AA2200"), HeaderPixel());
        Assert.NotNull(designer.Templates[2].PreviewImage);

        // After the delete is confirmed, TemplateFor falls back to TPL-001 even with no invoice
        // given.
        var delete = designer.DeleteTemplateCommand.ExecuteAsync(designer.Templates[2]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        Assert.Equal("TPL-001", InvoiceRules.TemplateFor(App.CompanyManager.CompanyData!, null).Id);

        // Twenty lines go over two pages, the totals under the last lines.
        var data = App.CompanyManager.CompanyData!;
        // Nineteen lines at 1 each join the first line at 10, giving 20 lines and a $29.00 total.
        Invoice(0).LineItems.AddRange(Enumerable.Range(2, 19).Select(n => new LineItem { Description = $"Line {n}", UnitPrice = 1 }));
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(InvoiceRenderer.RenderPdf(data, InvoiceRenderer.FromInvoice(data, Invoice(0)), InvoiceRules.TemplateFor(data, Invoice(0))));
        Assert.Equal(2, pdf.NumberOfPages);
        Assert.Contains("Line 20", pdf.GetPage(2).Text);
        Assert.Contains("$29.00", pdf.GetPage(2).Text);
    }

    /// <summary>
    /// Renders the invoice to PNG with its current template and samples one pixel near the top-left
    /// corner.
    /// </summary>
    private static SKColor HeaderPixel()
    {
        var data = App.CompanyManager.CompanyData!;
        using var bitmap = SKBitmap.Decode(InvoiceRenderer.RenderPng(data, InvoiceRenderer.FromInvoice(data, Invoice(0)), InvoiceRules.TemplateFor(data, Invoice(0))));
        return bitmap.GetPixel(5, 5);
    }
}
