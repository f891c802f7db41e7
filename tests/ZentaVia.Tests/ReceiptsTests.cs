/*
 * Tests receipt scanning and the receipts page. For each scanning test a scanner server process is
 * started from a Python script. It is given a usage file that sets the monthly allowance and the
 * scans already used. The app-wide ReceiptModalsViewModel opens a review, checks each line and
 * saves an expense together with its receipt. Other tests put receipts straight into the company
 * data and drive the page's filters, search, selection, export, delete with undo, and the swap
 * between expense and revenue.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class ReceiptsTests
{
    private static ReceiptModalsViewModel Modals => App.ReceiptModalsViewModel;

    /// <summary>
    /// Two item lines, tax and total: 2 × 12.50 = 25.00, plus 4.50 gives 29.50 before tax, and
    /// 29.50 + 1.48 = 30.98.
    /// </summary>
    private const string CafeReceipt = "Corner Cafe\nDate: 2026-12-08\n2 x Coffee Beans   25.00\nPaper Cups   4.50\nTax   1.48\nTotal   30.98\n";

    private static void NewCompany()
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        // This single product lets the scan match the receipt's first line; the second line has no
        // product.
        App.CompanyManager.CompanyData!.Products.Add(new Product { Id = "PRD-001", Name = "Coffee Beans", UnitPrice = 12 });
    }

    /// <summary>Runs <paramref name="test"/> with the scanner stand-in started on a usage file with this allowance and scans used.</summary>
    private static async Task WithScanner(int allowance, int used, Func<Task> test)
    {
        var usage = Path.Combine(TestApp.NewFolder(), "usage.json");
        // The usage JSON holds the allowance and one month keyed yyyy-MM for today, so the used
        // count applies to the current month. The environment variable name passed in is how the
        // app finds the scanner.
        File.WriteAllText(usage, $"{{\"allowance\": {allowance}, \"months\": {{\"{DateTime.Today:yyyy-MM}\": {used}}}}}");
        var server = TestApp.StartStandIn("receipt-scanner/scanner_server.py", usage, "ZENTAVIA_RECEIPT_SCANNER_URL");
        try
        {
            await test();
        }
        finally
        {
            // Kills the process even when the test fails, so it does not outlive the run.
            server.Kill();
        }
    }

    private static string WriteFile(string name, string text)
    {
        // Each file gets its own new folder, so names never clash.
        var path = Path.Combine(TestApp.NewFolder(), name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Receipts saved as the data holds them: an expense receipt and a revenue receipt.</summary>
    private static void AddReceipts()
    {
        // RCT-001 is linked to EXP-001, whose ReceiptPath points at the same file. RCT-002 is
        // revenue, and RCT-003 has neither a type nor a transaction.
        var data = App.CompanyManager.CompanyData!;
        data.Expenses.Add(new Expense { Id = "EXP-001", Payee = "Corner Cafe", ReceiptPath = "cafe.txt" });
        data.Receipts.AddRange([
            new Receipt { Id = "RCT-001", FileName = "cafe.txt", Supplier = "Corner Cafe", Date = new DateTime(2026, 3, 2), Amount = 30, TransactionId = "EXP-001" },
            new Receipt { Id = "RCT-002", FileName = "market.txt", Supplier = "Farm Market", Date = new DateTime(2026, 5, 9), Amount = 80, TransactionType = "Revenue" },
            new Receipt { Id = "RCT-003", FileName = "depot.txt", Supplier = "Office Depot", Date = new DateTime(2026, 6, 1), Amount = 12 }]);
    }

    /// <summary>
    /// Receipt ids in the order the page shows them.
    /// </summary>
    private static string[] Ids(ReceiptsPageViewModel page) => page.Receipts.Select(r => r.Id).ToArray();

    [AvaloniaFact]
    public Task A_scan_is_reviewed_and_saved_as_an_expense_with_its_receipt() => WithScanner(5, 0, async () =>
    {
        NewCompany();
        var page = new ReceiptsPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new ReceiptsPage { DataContext = page } };
        window.Show();
        await Modals.ScanAsync(WriteFile("cafe.txt", CafeReceipt));

        Assert.True(Modals.IsReviewOpen);
        // The scan opens the review with supplier, date and tax read from the text.
        Assert.Equal(("Corner Cafe", new DateTime(2026, 12, 8), 1.48m), (Modals.Supplier, Modals.Date, Modals.Tax));
        Assert.Equal(["Coffee Beans", null], Modals.LineItems.Select(l => l.SelectedItem?.Name));
        // The "2 x" prefix becomes the quantity, and the 25.00 line total is split into 12.50
        // each.
        Assert.Equal(("2", "12.50", "25.00"), (Modals.LineItems[0].QuantityText, Modals.LineItems[0].PriceText, Modals.LineItems[0].TotalText));
        Assert.Equal((true, "Paper Cups"), (Modals.LineItems[1].HasSuggestion, Modals.LineItems[1].SuggestionText));
        // Usage goes from 0 to 1 of the allowance of 5.
        Assert.Equal("1 of 5 AI scans used this month", page.ScanUsageText);
        var review = new Window { Width = 1000, Height = 900, Content = new Modals.ReceiptsModals { DataContext = Modals } };
        review.Show();
        review.UpdateLayout();
        // One searchable dropdown is shown per line item.
        Assert.Equal(2, review.GetVisualDescendants().OfType<Controls.SearchableDropdown>().Count());

        // Creates the suggested product from the unmatched line at its 4.50 price and links the
        // line to it.
        Modals.AddFromUnknownToSuggestionCommand.Execute(Modals.LineItems[1]);
        Modals.SaveReviewCommand.Execute(null);

        var data = App.CompanyManager.CompanyData!;
        Assert.Equal(4.5m, data.Products.Single(p => p.Name == "Paper Cups").UnitPrice);
        var receipt = Assert.Single(data.Receipts);
        var expense = Assert.Single(data.Expenses);
        // The receipt keeps the full 30.98, while the expense amount is net of tax: 30.98 − 1.48 =
        // 29.50.
        Assert.Equal((expense.Id, "Expense", 30.98m, true), (receipt.TransactionId, receipt.TransactionType, receipt.Amount, receipt.IsAiScanned));
        Assert.Equal(("Corner Cafe", 29.50m, 1.48m), (expense.Payee, expense.Amount, expense.Tax));
        // The stored receipt file holds the scanned text unchanged.
        Assert.Equal(CafeReceipt, File.ReadAllText(expense.ReceiptPath!));
        window.UpdateLayout();
        Assert.Contains("Corner Cafe", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Equal(["RCT-001"], Ids(page));
    });

    [AvaloniaFact]
    public Task A_scan_past_the_monthly_allowance_is_refused() => WithScanner(3, 3, async () =>
    {
        NewCompany();
        // Closes any review an earlier test left open on the shared modal view model, so the
        // IsReviewOpen check below means something.
        Modals.CloseReviewCommand.Execute(null);
        await Modals.ScanAsync(WriteFile("cafe.txt", CafeReceipt));
        Assert.False(Modals.IsReviewOpen);
        Assert.True(Modals.ShowScanError);
        // With 3 of 3 used the scan is refused before any review opens, and the count stays at 3.
        Assert.Equal("This month's allowance of 3 AI scans is used up.", Modals.ScanErrorMessage);
        Assert.Equal("3 of 3 AI scans used this month", Modals.ScanUsageText);
    });

    [AvaloniaFact]
    public Task The_review_requires_a_product_a_whole_quantity_and_a_price() => WithScanner(5, 0, async () =>
    {
        NewCompany();
        await Modals.ScanAsync(WriteFile("cafe.txt", CafeReceipt));
        Modals.SaveReviewCommand.Execute(null);
        Assert.Equal((false, true), (Modals.LineItems[0].HasNewItemError, Modals.LineItems[1].HasNewItemError));

        Modals.LineItems[1].SelectedItem = Modals.Items[0];
        Modals.LineItems[0].QuantityText = "0";
        Modals.SaveReviewCommand.Execute(null);
        // Error messages number the lines from 1.
        Assert.Equal("Line 1: the quantity has to be a whole number of at least 1.", Modals.ErrorMessage);
        Modals.LineItems[0].QuantityText = "3";
        Modals.LineItems[1].PriceText = "";
        Modals.SaveReviewCommand.Execute(null);
        // An empty price is refused too; nothing is saved and the review stays open.
        Assert.Equal("Line 2: the price has to be a number of 0 or more.", Modals.ErrorMessage);
        Assert.Empty(App.CompanyManager.CompanyData!.Receipts);
        Assert.True(Modals.IsReviewOpen);
    });

    [AvaloniaFact]
    public void Search_and_filters_narrow_the_receipts()
    {
        NewCompany();
        AddReceipts();
        var page = new ReceiptsPageViewModel();
        // A receipt with no type counts as an expense, so RCT-001 and RCT-003 make two.
        Assert.Equal((3, 2, 1), (page.TotalReceipts, page.ExpenseReceipts, page.RevenueReceipts));

        page.FilterType = "Expense";
        page.FilterFrom = new DateTime(2026, 4, 1);
        page.ApplyFiltersCommand.Execute(null);
        // The from date falls after RCT-001, which leaves RCT-003; type and date count as two
        // filters.
        Assert.Equal(["RCT-003"], Ids(page));
        Assert.Equal(2, page.FilterCount);
        page.ClearFiltersCommand.Execute(null);
        Assert.Equal(3, Ids(page).Length);

        page.SearchQuery = "farm";
        // Matching ignores case. The search is applied later on the UI thread, so the loop runs
        // the dispatcher for up to 20 slices of 100 ms until one row remains.
        for (var i = 0; i < 20 && page.Receipts.Count != 1; i++)
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);
        Assert.Equal(["RCT-002"], Ids(page));
    }

    [AvaloniaFact]
    public async Task Deleting_a_selection_unlinks_its_expense_and_undoes()
    {
        NewCompany();
        AddReceipts();
        var data = App.CompanyManager.CompanyData!;
        var page = new ReceiptsPageViewModel();
        page.ToggleSelection(page.Receipts[0]);
        page.ToggleSelection(page.Receipts[1]);
        // Selecting any receipt turns on selection mode.
        Assert.Equal((true, 2), (page.IsSelectionMode, page.SelectedCount));

        var export = TestApp.NewFolder();
        page.ExportTo(export);
        Assert.Equal(3, File.ReadAllLines(Path.Combine(export, "receipts.csv")).Length);

        var delete = page.DeleteSelectedCommand.ExecuteAsync(null);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        // Deleting the selection also clears the receipt path on EXP-001; undo brings back both
        // receipts and the path.
        Assert.Equal(["RCT-003"], Ids(page));
        Assert.Null(data.Expenses[0].ReceiptPath);
        App.UndoRedoManager.Undo();
        Assert.Equal(["RCT-001", "RCT-002", "RCT-003"], Ids(page));
        Assert.Equal("cafe.txt", data.Expenses[0].ReceiptPath);
    }

    [AvaloniaFact]
    public void Swapping_moves_the_receipt_and_its_entry_to_revenue_and_back()
    {
        NewCompany();
        AddReceipts();
        var data = App.CompanyManager.CompanyData!;
        // Swapping replaces EXP-001 with a new revenue that points back to the receipt and changes
        // the receipt's type and link; undo restores the expense link.
        Modals.Swap("RCT-001");
        var revenue = Assert.Single(data.Revenues);
        Assert.Empty(data.Expenses);
        Assert.Equal(("Revenue", revenue.Id, "RCT-001"), (data.Receipts[0].TransactionType, data.Receipts[0].TransactionId, revenue.ReceiptId));
        App.UndoRedoManager.Undo();
        Assert.Empty(data.Revenues);
        Assert.Equal(("Expense", "EXP-001"), (data.Receipts[0].TransactionType, data.Receipts[0].TransactionId));
    }
}
