/*
 * Covers bank statement import and matching: a company with four November 2026 book records,
 * statements imported through App's bank-match modals, and the page view model's suggestions,
 * accepting, choosing, ignoring, restoring, unlinking, duplicate flags and filters. Company
 * returns its folder so statement files are written beside the company file. A page built before
 * an import lists the lines the import adds, and the tests read its rows and count texts to check
 * each step. Excel statements with separate debit and credit columns and a file with no lines are
 * covered too.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Xunit;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Core.Models.BankMatching;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class BankMatchingTests
{
    private static BankMatchModalsViewModel Modals => App.BankMatchModalsViewModel;

    /// <summary>A company with two expenses, an invoice payment and a sale in November 2026.</summary>
    private static string Company()
    {
        var folder = TestApp.NewFolder();
        App.CompanyManager.CreateCompany(Path.Combine(folder, "Bank.zentavia"), "Bank");
        var data = App.CompanyManager.CompanyData!;
        // With tax the chairs come to 400 + 52 = 452, the amount of the -452.00 statement line.
        data.Expenses.Add(new Expense { Id = "EXP-001", Date = new(2026, 11, 3), Description = "Office chairs", Amount = 400, Tax = 52 });
        data.Expenses.Add(new Expense { Id = "EXP-002", Date = new(2026, 11, 20), Description = "Internet", Amount = 80 });
        // This 1,500 payment is the book record for the deposit line.
        data.Invoices.Add(new Invoice { Id = "INV-001", Payments = [new InvoicePayment { Date = new(2026, 11, 10), Amount = 1500 }] });
        // 2 × 30 + 5 tax = 65, the amount of the cash sale line.
        data.Revenues.Add(new Revenue { Id = "REV-001", Date = new(2026, 11, 12), Description = "Counter sale", LineItems = [new LineItem { Quantity = 2, UnitPrice = 30 }], Tax = 5 });
        return folder;
    }

    private static string Csv(string folder, string text)
    {
        // Always named November.csv, so a later call in the same folder overwrites the earlier
        // file.
        var path = Path.Combine(folder, "November.csv");
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// A title row, mixed date formats, a quoted description holding a comma, a quoted amount with
    /// a thousands separator, and an undated closing balance row; only the four dated rows are
    /// expected as lines.
    /// </summary>
    private const string Statement = """
        Account statement,,
        Date,Description,Amount
        2026-11-05,"CHAIRS, INC",-452.00
        11/12/2026,Deposit Acme,"1,500.00"
        2026-11-21,Internet,-79.50
        2026-11-14,Cash sale,65.00
        ,Closing balance,968.50
        """;

    [AvaloniaFact]
    public void Imported_csv_is_matched_through_the_page()
    {
        var folder = Company();
        var page = new BankMatchingPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new BankMatchingPage { DataContext = page } };
        window.Show();
        // Imported after the window shows; the layout pass then realizes the new rows before they
        // are searched.
        Modals.Import(Csv(folder, Statement));
        window.UpdateLayout();

        Assert.True(page.HasStatement);
        // Rows come out in date order (5, 12, 14, 21 November), not file order.
        Assert.Equal(["CHAIRS, INC", "Deposit Acme", "Cash sale", "Internet"], page.BankLines.Select(r => r.Description));
        // Internet at -79.50 against the 80 expense gets no suggestion, while the three exact
        // amounts do.
        Assert.Equal(["Suggested", "Suggested", "Suggested", "Unmatched"], page.BankLines.Select(r => r.Status));
        // Suggestions do not count as matched, so all four lines and all four book records stay
        // unmatched.
        Assert.Equal(("0", "4", "4"), (page.MatchedCountText, page.UnmatchedBankCountText, page.UnmatchedBookCountText));
        var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Office chairs · Nov 3, 2026 · -$452.00", shown);
        // Widths of the first six visible cells, one header row's worth of columns.
        var cells = window.GetVisualDescendants().OfType<DravonexTableCell>().Where(c => c.IsEffectivelyVisible).Take(6).Select(c => c.ColumnWidth);
        Assert.Equal([110d, 220, 110, 130, 260, 170], cells);

        page.AcceptCandidateCommand.Execute(page.BankLines[0]);
        page.AcceptCandidateCommand.Execute(page.BankLines[1]);
        // Accepting chairs and the deposit leaves no difference and two book records unmatched:
        // the sale and the internet expense.
        Assert.Equal(("2", "$0.00", "2"), (page.MatchedCountText, page.DifferenceText, page.UnmatchedBookCountText));
        // Missing records are identified by type and id, such as Revenue:REV-001.
        Assert.Equal(["Revenue:REV-001", "Expense:EXP-002"], page.MissingRecords.Select(r => r.Transaction.Id));

        // Unlinking drops the line back to its suggestion; undo makes it matched again.
        page.UnlinkCommand.Execute(page.BankLines[0]);
        Assert.Equal(("1", "Suggested"), (page.MatchedCountText, page.BankLines[0].Status));
        App.UndoRedoManager.Undo();
        Assert.Equal("Matched", page.BankLines[0].Status);
        // The restored match is expected in the saved company file too, written as
        // MatchedRecordId.
        Assert.Contains("\"MatchedRecordId\": \"Expense:EXP-001\"", File.ReadAllText(App.CompanyManager.FilePath!));
    }

    [AvaloniaFact]
    public void Choosing_ignoring_and_a_second_import()
    {
        var folder = Company();
        var page = new BankMatchingPageViewModel();
        var path = Csv(folder, Statement);
        Modals.Import(path);

        // Internet is 50 cents off: no suggestion; chosen by hand, the difference shows it.
        var internet = page.BankLines[3];
        page.ShowCandidateMatchesCommand.Execute(internet);
        // Both expenses are offered for the internet line, the closer one first.
        Assert.Equal(["Internet", "Office chairs"], Modals.Candidates.Select(c => c.Record.Description));
        Modals.ChooseCommand.Execute(Modals.Candidates[0]);
        // A hand-chosen match is allowed off by 80 - 79.50 = 0.50, and that shows as the
        // difference.
        Assert.Equal(("Matched", "$0.50"), (page.BankLines[3].Status, page.DifferenceText));

        page.IgnoreLineCommand.Execute(page.BankLines[0]);
        // An ignored line can no longer be accepted, only restored.
        Assert.Equal(("Ignored", false, true), (page.BankLines[0].Status, page.BankLines[0].CanAccept, page.BankLines[0].CanRestore));
        page.RestoreLineCommand.Execute(page.BankLines[0]);
        Assert.Equal("Suggested", page.BankLines[0].Status);

        // The same statement again: every line flagged, the book records already suggested stay with the first lines.
        Modals.Import(path);
        Assert.Equal(8, page.BankLines.Count);
        Assert.All(App.CompanyManager.CompanyData!.BankLines.Skip(4), l => Assert.True(l.IsPossibleDuplicate));
        // Only the three suggestions from the first import remain, as the second import's lines
        // get none.
        Assert.Equal(3, page.BankLines.Count(r => r.Status == "Suggested"));

        Modals.OpenFilter(Modals.BankLineFilter);
        Modals.FilterStatus = "Possible duplicate";
        Modals.ApplyFilterCommand.Execute(null);
        // Four possible duplicates remain shown, with one filter active.
        Assert.Equal((4, 1), (page.BankLines.Count, page.BankLinesFilterCount));
        page.ClearBankLinesFiltersCommand.Execute(null);
        Assert.Equal(8, page.BankLines.Count);
    }

    [AvaloniaFact]
    public void Excel_statement_with_debit_and_credit_columns_and_a_bad_file()
    {
        var folder = Company();
        var path = Path.Combine(folder, "Statement.xlsx");
        // The workbook is disposed before import so the file is complete on disk.
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("Nov");
            sheet.Cell(1, 1).Value = "Posted date";
            sheet.Cell(1, 2).Value = "Details";
            sheet.Cell(1, 3).Value = "Debit";
            sheet.Cell(1, 4).Value = "Credit";
            sheet.Cell(2, 1).Value = new DateTime(2026, 11, 4);
            sheet.Cell(2, 2).Value = "Chairs";
            sheet.Cell(2, 3).Value = 452;
            sheet.Cell(3, 1).Value = new DateTime(2026, 11, 10);
            sheet.Cell(3, 2).Value = "Acme";
            sheet.Cell(3, 4).Value = 1500;
            sheet.Cell(4, 2).Value = "Total";
            workbook.SaveAs(path);
        }
        Modals.Import(path);
        // A live list, so the count checked at the end reflects any lines a later import adds.
        var lines = App.CompanyManager.CompanyData!.BankLines;
        // Debit amounts come in negative and credits positive; the undated Total row is dropped.
        Assert.Equal([(new DateTime(2026, 11, 4), "Chairs", -452m), (new DateTime(2026, 11, 10), "Acme", 1500m)],
            lines.Select(l => (l.Date, l.Description, l.Amount)));

        Modals.Import(Csv(folder, "nothing here\nat all"));
        Assert.True(Modals.IsImportErrorOpen);
        // A file with no lines opens the error with the file name and reason.
        Assert.Equal("Unable to import November.csv: No transaction lines were found in the statement.", Modals.ImportError);
        // The failed import leaves the two earlier lines alone.
        Assert.Equal(2, lines.Count);
    }
}
