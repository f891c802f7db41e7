/*
 * Checks that the report builder, PDF renderer, report templates and accountant package agree with
 * figures worked out by hand for a small company. NewCompany creates that company in a new folder
 * and fills its assets, expenses, sales and invoices directly on the data object over the
 * four-month period From to To. The statement test reads labelled amounts with the Amount helper.
 * The other tests go through the reports page and the send-to-accountant view model, checking PDF
 * pages, the saved template list with undo, the zip entries and the mail written to a pickup
 * folder.
 */
using System.IO.Compression;
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using Xunit;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Assets;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Reports;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

public class ReportsTests
{
    private static readonly DateTime From = new(2026, 1, 1), To = new(2026, 4, 30);

    /// <summary>
    /// Opening bank balance 1,000. Jan 1 a van (6,000, 5 years straight line = 100 a month, no expense: brought in by the
    /// owner), sold Apr 30 for 5,800. Jan 15 a laptop bought by an expense of 1,200 + 156 tax (2 years = 50 a month).
    /// Feb 10 a sale of 1,000 + 130 tax; Feb 20 rent 500. Mar 1 an invoice of 2,000 + 13% (2,260), 1,000 of it paid Mar 15.
    /// A draft invoice and a pending expense count for nothing.
    /// </summary>
    private static CompanyData NewCompany()
    {
        var path = Path.Combine(TestApp.NewFolder(), "Books.zentavia");
        App.CompanyManager.CreateCompany(path, "Books Co");
        var data = App.CompanyManager.CompanyData!;
        // The opening balance is both the cash at start and part of owner equity on the balance
        // sheet.
        data.Settings.OpeningBankBalance = 1000;
        data.Assets.Add(new FixedAsset { Id = "AST-1", Name = "Van", Type = AssetType.Vehicle, PurchaseDate = new(2026, 1, 1), Cost = 6000, UsefulLifeYears = 5, DisposedDate = To, DisposalKind = AssetDisposalKind.Sold, SalePrice = 5800 });
        // ExpenseId ties the laptop to the expense that paid for it, so its cost shows as an asset
        // purchase rather than as an expense line.
        data.Assets.Add(new FixedAsset { Id = "AST-2", Name = "Laptop", Type = AssetType.ComputerEquipment, PurchaseDate = new(2026, 1, 15), Cost = 1200, UsefulLifeYears = 2, ExpenseId = "EXP-1" });
        data.Expenses.Add(new Expense { Id = "EXP-1", Date = new(2026, 1, 15), Description = "Laptop", Category = "Equipment", Amount = 1200, Tax = 156 });
        data.Expenses.Add(new Expense { Id = "EXP-2", Date = new(2026, 2, 20), Description = "Rent", Category = "Rent", Amount = 500 });
        data.Expenses.Add(new Expense { Id = "EXP-3", Date = new(2026, 2, 21), Description = "Not accepted", Category = "Rent", Amount = 900, IsPendingAcceptance = true });
        data.Revenues.Add(new Revenue { Id = "REV-1", Date = new(2026, 2, 10), LineItems = [new LineItem { UnitPrice = 1000 }], Tax = 130 });
        data.Invoices.Add(new Invoice { Id = "INV-1", IssueDate = new(2026, 3, 1), Status = InvoiceStatus.PartiallyPaid, TaxRate = 13,
            LineItems = [new LineItem { Quantity = 2, UnitPrice = 1000 }], Payments = [new InvoicePayment { Date = new(2026, 3, 15), Amount = 1000 }] });
        data.Invoices.Add(new Invoice { Id = "INV-2", IssueDate = new(2026, 3, 5), Status = InvoiceStatus.Draft, LineItems = [new LineItem { UnitPrice = 700 }] });
        return data;
    }

    /// <summary>
    /// Returns the last cell of the first line whose first cell is the label. First throws when no
    /// line has it, so a missing label fails the test.
    /// </summary>
    private static string Amount(ReportDocument report, string label) => report.Lines.First(l => l.Cells[0] == label).Cells[^1];

    [AvaloniaFact]
    public void Statements_of_a_small_company_match_the_hand_figures()
    {
        var data = NewCompany();
        // Sales 1,000 + 2,000; expenses rent 500 + depreciation 4 × 50 (laptop) + 3 × 100 (van, not the month it left);
        // the van's book value on Apr 30 is 5,700, so its sale gains 100: 3,000 − 1,000 + 100 = 2,100.
        var income = ReportBuilder.Build(ReportType.IncomeStatement, data, From, To);
        Assert.Equal(["3,000.00", "500.00", "500.00", "1,000.00", "100.00", "2,100.00"],
            new[] { "Total revenue", "Rent", "Depreciation", "Total expenses", "Gain (loss) on disposal of assets", "Net income" }.Select(l => Amount(income, l)));
        // The laptop expense is the only Equipment one. With no line for it, its cost reaches
        // income only through depreciation.
        Assert.DoesNotContain(income.Lines, l => l.Cells[0] == "Equipment");

        // Cash 1,000 + 1,130 + 1,000 + 5,800 − 500 − 1,356 = 7,074; receivable 2,260 − 1,000; laptop 1,200 − 200;
        // tax 130 + 260 − 156 = 234; equity 1,000 opening + 6,000 van + 2,100 earned.
        var balance = ReportBuilder.Build(ReportType.BalanceSheet, data, From, To);
        Assert.Equal(["7,074.00", "1,260.00", "1,000.00", "9,334.00", "234.00", "6,000.00", "2,100.00", "9,334.00"],
            new[] { "Cash", "Receivables", "Fixed assets", "Total assets", "Sales tax owing", "Owner contributions", "Retained earnings", "Total liabilities and equity" }
                .Select(l => Amount(balance, l)));

        var cash = ReportBuilder.Build(ReportType.CashFlowStatement, data, From, To);
        // Cash flow groups the same movements as the balance sheet cash. Customer receipts are the
        // sale's 1,130 plus the invoice's 1,000, and expense payments skip the pending one. The
        // van appears only when sold, since it came in without cash.
        Assert.Equal(["1,000.00", "2,130.00", "-500.00", "-1,356.00", "5,800.00", "7,074.00"],
            new[] { "Cash at start", "Received from customers", "Paid for expenses", "Assets bought", "Assets sold", "Cash at end" }.Select(l => Amount(cash, l)));

        var tax = ReportBuilder.Build(ReportType.TaxSummary, data, From, To);
        // Collected tax counts the whole invoice's 260 even though only part is paid, plus the
        // sale's 130. Taking off the laptop's 156 leaves 234 owing, as on the balance sheet.
        Assert.Equal(["Total", "390.00", "156.00", "234.00"], tax.Lines[^1].Cells);

        // From Mar 1 the cash brought forward is 1,000 − 1,356 + 1,130 − 500 = 274; then 1,000 and 5,800 come in.
        var ledger = ReportBuilder.Build(ReportType.GeneralLedger, data, new DateTime(2026, 3, 1), To);
        // From the Cash heading on, the next line holds the brought-forward balance in its fifth
        // cell. The first Total line holds debits, credits and the closing balance: here 1,000 +
        // 5,800 in and nothing out.
        var cashLines = ledger.Lines.SkipWhile(l => l.Cells[0] != "Cash").ToList();
        Assert.Equal("274.00", cashLines[1].Cells[4]);
        Assert.Equal(["Total Cash", "6,800.00", "0.00", "7,074.00"], cashLines.First(l => l.Style == LineStyle.Total).Cells[1..]);
    }

    [AvaloniaFact]
    public void Balance_sheet_balances_on_every_day()
    {
        var data = NewCompany();
        // Samples every ninth day from the start to two months after the end, each as a one-day
        // range, so checks fall before and after the purchase and disposal dates.
        for (var day = From; day <= To.AddMonths(2); day = day.AddDays(9))
        {
            var sheet = ReportBuilder.Build(ReportType.BalanceSheet, data, day, day);
            Assert.Equal(Amount(sheet, "Total assets"), Amount(sheet, "Total liabilities and equity"));
        }
    }

    [AvaloniaFact]
    public void Pdf_export_has_one_page_per_preview_image()
    {
        var data = NewCompany();
        // Sixty dated expenses give the ledger enough lines to run past three preview pages.
        for (var i = 0; i < 60; i++)
            data.Expenses.Add(new Expense { Id = $"EXP-X{i}", Date = From.AddDays(i), Description = "Coffee", Category = "Meals", Amount = 4 });
        var vm = new ReportsPageViewModel { SelectedOrientation = ReportOrientation.Landscape };
        vm.SelectDateRangeCommand.Execute(vm.DateRanges.Single(d => d.Name == ReportsPageViewModel.CustomRange));
        (vm.CustomFrom, vm.CustomTo) = (From, To);
        vm.OpenReportCommand.Execute(ReportType.GeneralLedger);
        Assert.True(vm.PreviewPages.Count > 3);

        using var pdf = new MemoryStream();
        // The PDF is written with the same page size, orientation and chart option as the preview,
        // so the page counts must match.
        ReportRenderer.WritePdf(vm.BuildReport()!, ReportRenderer.PageSize(vm.SelectedPageSize, vm.SelectedOrientation), vm.IncludeChart, pdf);
        using var document = UglyToad.PdfPig.PdfDocument.Open(pdf.ToArray());
        Assert.Equal(vm.PreviewPages.Count, document.NumberOfPages);
        Assert.Contains("General Ledger", document.GetPage(1).Text);
    }

    [AvaloniaFact]
    public async Task Template_is_saved_selected_renamed_and_deleted_with_undo()
    {
        var data = NewCompany();
        var vm = new ReportsPageViewModel();
        vm.Load();
        vm.OpenReportCommand.Execute(ReportType.BalanceSheet);
        vm.SelectDateRangeCommand.Execute(vm.DateRanges.Single(d => d.Name == "Last year"));
        vm.SelectedPageSize = ReportPageSize.A4;
        vm.SaveTemplateCommand.Execute(null);
        var template = Assert.Single(vm.Templates);
        Assert.Equal("Balance Sheet - Last year", template.Name);

        vm.OpenReportCommand.Execute(ReportType.TaxSummary);
        vm.SelectDateRangeCommand.Execute(vm.DateRanges[0]);
        vm.SelectedPageSize = ReportPageSize.Letter;
        // Selecting the template restores the report type, date range and page size that were
        // changed in between, and marks it selected.
        vm.SelectTemplateCommand.Execute(template.Id);
        Assert.Equal((ReportType.BalanceSheet, "Last year", ReportPageSize.A4, true),
            (vm.SelectedReport.Type, vm.DateRanges.Single(d => d.IsSelected).Name, vm.SelectedPageSize, vm.Templates[0].IsSelected));

        vm.RenameTemplateCommand.Execute(vm.Templates[0]);
        vm.RenameText = "Year-end balance";
        vm.SaveRenameCommand.Execute(null);
        Assert.Equal("Year-end balance", vm.Templates[0].Name);
        Assert.Contains("Year-end balance", File.ReadAllText(App.CompanyManager.FilePath!));

        // Delete waits on the confirm modal, so it is started, confirmed, then awaited. Undo
        // brings the renamed template back on the page.
        var delete = vm.DeleteTemplateCommand.ExecuteAsync(vm.Templates[0]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Empty(vm.Templates);
        Assert.Empty(data.ReportTemplates);
        App.UndoRedoManager.Undo();
        Assert.Equal("Year-end balance", Assert.Single(vm.Templates).Name);
    }

    [AvaloniaFact]
    public async Task Accountant_zip_holds_the_five_pdfs_the_transactions_and_the_receipts()
    {
        var data = NewCompany();
        var folder = Path.GetDirectoryName(App.CompanyManager.FilePath)!;
        // Only rent.pdf is written next to the company file. The second receipt points at a file
        // that does not exist, which the note counts as missing and the zip leaves out.
        File.WriteAllText(Path.Combine(folder, "rent.pdf"), "receipt");
        data.Receipts.Add(new Receipt { Id = "RCP-1", Date = new(2026, 2, 20), FilePath = "rent.pdf" });
        data.Receipts.Add(new Receipt { Id = "RCP-2", Date = new(2026, 2, 21), FilePath = "gone.pdf" });
        var vm = App.SendToAccountantModalViewModel;
        vm.Open();
        vm.SelectedYearOption = vm.YearOptions[^1];
        (vm.StartDate, vm.EndDate) = (From, To);
        Assert.Equal("1 receipt files in this period. 1 missing from disk are left out.", vm.ReceiptsNote);

        using var stream = new MemoryStream();
        vm.WritePackage(stream);
        using var zip = new ZipArchive(new MemoryStream(stream.ToArray()));
        Assert.Equal(["Balance Sheet.pdf", "Cash Flow Statement.pdf", "General Ledger.pdf", "Income Statement.pdf", "Receipts/rent.pdf", "Tax Summary.pdf", "Transactions.xlsx"],
            zip.Entries.Select(e => e.FullName).Order());
        using var workbook = new XLWorkbook(zip.GetEntry("Transactions.xlsx")!.Open());
        var rows = workbook.Worksheet(1).RowsUsed().Skip(1).ToList();
        // Row one is the header. Each later row is one ledger posting dated within the period,
        // such as the invoice payment, with its description in column 3 and amount in column 5.
        Assert.Equal(ZentaVia.Core.Services.Ledger.Postings(data, To).Count(p => p.Date >= From), rows.Count);
        Assert.Contains(rows, r => r.Cell(3).GetString() == "Payment of invoice INV-1" && r.Cell(5).GetValue<decimal>() == 1000);

        (vm.IncludeReports, vm.IncludeTransactions, vm.IncludeReceipts) = (false, false, false);
        await vm.SaveAsZipCommand.ExecuteAsync(null);
        Assert.Equal("Choose something to include.", vm.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Email_to_accountant_refuses_a_bad_address_and_reports_a_missing_mail_server()
    {
        NewCompany();
        var vm = App.SendToAccountantModalViewModel;
        vm.Open();
        vm.IncludeReports = true;
        // An address without a dot in its domain is refused with the email error.
        vm.AccountantEmail = "pat@books";
        await vm.EmailToAccountantCommand.ExecuteAsync(null);
        Assert.Equal("Enter the accountant's email address.", vm.EmailError);

        vm.AccountantEmail = "pat@books.test";
        // These variables are process-wide, so both are cleared to reach the no-server message.
        // They are cleared again after the pickup send so later tests start without them.
        Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR", null);
        Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_HOST", null);
        await vm.EmailToAccountantCommand.ExecuteAsync(null);
        Assert.Equal(("No mail server is set up (ZENTAVIA_SMTP_HOST).", null), (vm.ErrorMessage, vm.SuccessMessage));

        var outbox = TestApp.NewFolder();
        // With a pickup folder set, the message is written there as an .eml file. It is read back
        // to check the recipient, the greeting with the accountant's name and the zip attachment.
        Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR", outbox);
        vm.AccountantName = "Pat";
        await vm.EmailToAccountantCommand.ExecuteAsync(null);
        Environment.SetEnvironmentVariable("ZENTAVIA_SMTP_PICKUP_DIR", null);
        Assert.Equal("Sent the package to pat@books.test.", vm.SuccessMessage);
        var mail = File.ReadAllText(Assert.Single(Directory.GetFiles(outbox, "*.eml")));
        Assert.Contains("To: pat@books.test", mail);
        Assert.Contains("Hello Pat,", mail);
        Assert.Contains("application/zip", mail);
    }
}
