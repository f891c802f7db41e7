/*
 * Headless tests of the Expenses page and the shared expense form, covering editing, validation,
 * table behaviour, CSV export, assets, recurring schedules, balance reconciliation, receipt search
 * and AI reconciliation. Company opens a new company with a 120 drill and an 8.50 pack of paper,
 * and AddThroughForm records each expense through App.ExpenseModalsViewModel so amounts come from
 * product lines. Each test then builds an ExpensesPageViewModel over the same company data and
 * checks its rows, commands and figures. Mail, receipt and AI features are reached through
 * environment variables that point at a mailbox folder or a local server.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using MimeKit;
using Xunit;
using ZentaVia.Core.Enums;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.ViewModels.Models;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class ExpensesTests
{
    /// <summary>
    /// Shared App form, reused by every add, edit, duplicate and schedule below.
    /// </summary>
    private static ExpenseModalsViewModel Form => App.ExpenseModalsViewModel;

    private static Core.Data.CompanyData Data => App.CompanyManager.CompanyData!;

    /// <summary>A new company with a drill (cost 120) and paper (cost 8.50) to buy.</summary>
    private static void Company(decimal openingBalance = 0)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        Data.Settings.OpeningBankBalance = openingBalance;
        // Index 0 in the form's product list is the drill and index 1 the paper, as the helpers
        // below rely on.
        Data.Products.AddRange([new Product { Id = "PRD-001", Name = "Drill", CostPrice = 120 }, new Product { Id = "PRD-002", Name = "Paper", CostPrice = 8.5m }]);
    }

    /// <summary>Adds an expense through the form: one line of the product, how many, and the tax.</summary>
    private static void AddThroughForm(string payee, string category, int product, decimal quantity, decimal tax = 0, DateTime? date = null)
    {
        Form.OpenAddModal();
        (Form.Payee, Form.Category, Form.Tax) = (payee, category, tax);
        if (date != null)
            Form.Date = date.Value;
        // The line's price is taken from the product's cost price, as the later 8.5 check shows.
        Form.Items[0].SelectedProduct = Form.Products[product];
        Form.Items[0].Quantity = quantity;
        Form.SaveCommand.Execute(null);
        // A save that fails validation leaves the form open and stops the test here.
        Assert.False(Form.IsModalOpen);
    }

    private static void Confirm() => App.ConfirmModalViewModel.ConfirmCommand.Execute(null);

    private static string[] Shown(ExpensesPageViewModel page) => page.FilteredTransactions.Select(t => t.Id).ToArray();

    [AvaloniaFact]
    public async Task Add_edit_duplicate_and_delete_with_undo()
    {
        Company();
        AddThroughForm("Acme Hardware", "Equipment", 0, 2, tax: 31.2m);
        var drill = Data.Expenses.Single();
        // 2 × 120 = 240, plus 31.2 tax gives 271.2. The description comes from the product name.
        Assert.Equal(("EXP-001", 240m, 271.2m, "Drill", "PRD-001"), (drill.Id, drill.Amount, drill.Total, drill.Description, drill.LineItems[0].ProductId));

        // The currency is set directly to show that an edit keeps it.
        drill.OriginalCurrency = "EUR";
        Form.OpenEditModal("EXP-001");
        Form.Items[0].Price = 100;
        Form.AddItemCommand.Execute(null);
        Form.Items[1].SelectedProduct = Form.Products[1];
        Assert.Equal(8.5m, Form.Items[1].Price);
        // Quantity is still 2, so 2 × 100 + 1 × 8.5 = 208.50.
        Assert.Equal("$208.50", Form.SubtotalDisplay);
        Form.SaveCommand.Execute(null);
        Assert.Equal((208.5m, 2, "EUR"), (drill.Amount, drill.LineItems.Count, drill.OriginalCurrency));
        App.UndoRedoManager.Undo();
        // A single undo restores both the amount and the line count.
        Assert.Equal((240m, 1), (drill.Amount, drill.LineItems.Count));

        var page = new ExpensesPageViewModel();
        // Duplicate opens the form prefilled, and saving creates EXP-002, listed ahead of EXP-001.
        page.DuplicateTransactionCommand.Execute(page.FilteredTransactions[0]);
        Assert.Equal(("Acme Hardware", 2m), (Form.Payee, Form.Items[0].Quantity));
        Form.SaveCommand.Execute(null);
        Assert.Equal(["EXP-002", "EXP-001"], Shown(page));
        // The copy gets its own line item objects, not shared ones.
        Assert.NotSame(drill.LineItems[0], Data.Expenses[1].LineItems[0]);

        // Select both and delete them from the toolbar; one undo brings both back.
        page.IsAllSelected = true;
        // Needs the confirm dialog, so the command is started without await and finished after
        // Confirm.
        var deleting = page.DeleteTransactionCommand.ExecuteAsync(null);
        Confirm();
        await deleting;
        Assert.Empty(Data.Expenses);
        Assert.False(page.HasTransactions);
        App.UndoRedoManager.Undo();
        Assert.Equal(2, page.FilteredTransactions.Count);
    }

    [AvaloniaFact]
    public void Form_refuses_missing_fields_and_products()
    {
        Company();
        Form.OpenAddModal();
        Form.Items[0].Quantity = 2.6m;
        // The quantity rounds to whole units: 2.6 becomes 3, and 3 × 2.5 = 7.50.
        Assert.Equal(3, Form.Items[0].Quantity);
        Form.Items[0].Price = 2.5m;
        Assert.Equal("$7.50", Form.Items[0].SubtotalDisplay);
        Form.SaveCommand.Execute(null);
        Assert.True(Form.IsModalOpen);
        Assert.Equal(("Enter who was paid.", "Choose a category.", true), (Form.PayeeError, Form.CategoryError, Form.Items[0].HasProductError));
        Assert.Empty(Data.Expenses);

        // A product created from the line becomes PRD-003 and is selected on it. The line keeps
        // its 2.5 price instead of the saw's cost of 30.
        Form.CreateProductCommand.Execute(Form.Items[0]);
        (App.ProductModalsViewModel.Name, App.ProductModalsViewModel.CostPrice) = ("Saw", 30);
        App.ProductModalsViewModel.SaveCommand.Execute(null);
        Assert.Equal(("Saw", 3), (Form.Items[0].SelectedProduct?.Name, Form.Products.Count));
        Assert.Equal((false, 2.5m), (Form.Items[0].HasProductError, Form.Items[0].Price));
        Form.AddItemCommand.Execute(null);
        (Form.Payee, Form.Category) = ("Acme", "Equipment");
        Form.SaveCommand.Execute(null);
        // The new empty line has no product and blocks the save until it is removed.
        Assert.True(Form.Items[1].HasProductError);
        Form.RemoveSelectedItemCommand.Execute(Form.Items[1]);
        Form.SaveCommand.Execute(null);
        Assert.Equal((7.5m, "PRD-003"), (Data.Expenses.Single().Amount, Data.Expenses[0].LineItems[0].ProductId));
    }

    [AvaloniaFact]
    public void Page_searches_sorts_and_pages_its_table()
    {
        Company();
        // Totals are 120 (EXP-001, March), 85 (EXP-002, January) and 8.5 (EXP-003, February). The
        // default order is newest date first.
        AddThroughForm("Acme Hardware", "Equipment", 0, 1, date: new DateTime(2026, 3, 1));
        AddThroughForm("Office Depot", "Office Supplies", 1, 10, date: new DateTime(2026, 1, 5));
        AddThroughForm("Zed Rentals", "Rent", 1, 1, date: new DateTime(2026, 2, 9));
        var page = new ExpensesPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new ExpensesPage { DataContext = page } };
        window.Show();
        Assert.Equal(["EXP-001", "EXP-003", "EXP-002"], Shown(page));

        // The first click on Total sorts ascending: 8.5, 85, 120.
        page.SortCommand.Execute("Total");
        Assert.Equal(["EXP-003", "EXP-002", "EXP-001"], Shown(page));
        page.PageSize = 2;
        Assert.Equal((2, "Showing 1-2 of 3 expenses"), (page.TotalPages, page.PaginationText));
        page.GoToNextPageCommand.Execute(null);
        Assert.Equal(["EXP-001"], Shown(page));

        // The search applies after a delay, so the dispatcher is pumped until one page remains.
        page.SearchText = "office";
        for (var i = 0; i < 10 && page.TotalPages != 1; i++)
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);
        Assert.Equal(["EXP-002"], Shown(page));
        page.ClearSearchCommand.Execute(null);
        Assert.False(page.HasSearchText);
    }

    [AvaloniaFact]
    public async Task Export_writes_the_selected_rows_with_the_shown_columns()
    {
        Company();
        AddThroughForm("Acme, Inc.", "Equipment", 0, 1, tax: 15.6m, date: new DateTime(2026, 3, 1));
        AddThroughForm("Office Depot", "Office Supplies", 1, 2, date: new DateTime(2026, 3, 2));
        var page = new ExpensesPageViewModel();
        var file = Path.Combine(TestApp.NewFolder(), "out.csv");
        page.PickSaveFile = (_, _) => Task.FromResult<string?>(file);
        (page.IsDescriptionColumnVisible, page.IsStatusColumnVisible, page.IsExpectedValueColumnVisible) = (false, false, false);
        page.FilteredTransactions.Single(t => t.Id == "EXP-001").IsChecked = true;
        // The selection is refreshed by hand after setting IsChecked, so the export sees the
        // checked row.
        page.UpdateSelection();
        await page.ExportExpensesCommand.ExecuteAsync(null);
        // Only the checked row is written. The payee with a comma is quoted, and money has two
        // decimals: 120 + 15.60 = 135.60.
        Assert.Equal(["ID,Date,Category,Payee,Amount,Tax,Total", "EXP-001,2026-03-01,Equipment,\"Acme, Inc.\",120.00,15.60,135.60"], File.ReadAllLines(file));
    }

    [AvaloniaFact]
    public void Asset_made_from_an_expense_keeps_the_link_and_can_be_lost_and_undone()
    {
        Company();
        AddThroughForm("Acme Hardware", "Equipment", 0, 1);
        var page = new ExpensesPageViewModel();
        Assert.False(page.FilteredTransactions[0].HasAssetLink);
        // Opens the asset form linked to this expense; saving stores the expense ID on the asset.
        page.CreateAssetFromTransactionCommand.Execute(page.FilteredTransactions[0]);
        var assets = App.AssetModalsViewModel;
        Assert.True(assets.IsFormOpen);
        (assets.ModalName, assets.ModalUsefulLife, assets.ModalRate) = ("Shop drill", 5, 20);
        assets.SaveFormCommand.Execute(null);
        Assert.Equal("EXP-001", Data.Assets.Single().ExpenseId);

        var row = page.FilteredTransactions[0];
        Assert.True(row.HasAssetLink);
        page.MarkAssetLostCommand.Execute(row);
        // The row is read again from the list instead of reusing the earlier object.
        row = page.FilteredTransactions[0];
        Assert.Equal(("Lost/Damaged", true, false), (row.Status, row.IsAssetLost, row.HasAssetLink));
        App.UndoRedoManager.Undo();
        Assert.Equal(("Pending", false), (page.FilteredTransactions[0].Status, Data.Expenses[0].IsLostDamaged));
    }

    [AvaloniaFact]
    public void Monthly_schedule_makes_its_due_expenses_to_accept_or_deny()
    {
        Company();
        // Three months back, so a monthly schedule has four occurrences up to today.
        var start = DateTime.Today.AddMonths(-3);
        App.ExpenseModalsViewModel.OpenRecurringModal();
        (Form.Payee, Form.Category, Form.Frequency, Form.Date) = ("Landlord", "Rent", RecurrenceFrequency.Monthly, start);
        Form.Items[0].SelectedProduct = Form.Products[1];
        // An end date a day before the start is rejected. Clearing it leaves the schedule
        // open-ended.
        Form.EndDate = start.AddDays(-1);
        Form.SaveCommand.Execute(null);
        Assert.Equal("The last date cannot be before the first.", Form.EndDateError);
        Form.EndDate = null;
        Form.SaveCommand.Execute(null);

        var page = new ExpensesPageViewModel();
        Assert.Equal([start, start.AddMonths(1), start.AddMonths(2), start.AddMonths(3)], Data.Expenses.Select(e => e.Date).Order());
        Assert.All(page.FilteredTransactions, t => Assert.True(t.IsScheduleGeneration && t.IsAutoGenerated && t.Status == "Scheduled"));

        // Accepting moves a scheduled row to Pending.
        page.AcceptScheduledTransactionCommand.Execute(page.FilteredTransactions[0]);
        Assert.Equal("Pending", page.FilteredTransactions[0].Status);
        page.FilteredTransactions[1].IsChecked = true;
        page.UpdateSelection();
        // Denying deletes the checked occurrence, 4 to 3. MadeCount stays 4, so generating again
        // does not recreate it.
        page.DenyScheduledTransactionsCommand.Execute(null);
        Assert.Equal(3, Data.Expenses.Count);
        page.GenerateDueExpenses();
        Assert.Equal(3, Data.Expenses.Count);
        Assert.Equal(4, Data.RecurringExpenses.Single().MadeCount);
    }

    [AvaloniaFact]
    public void Balance_bar_shows_the_difference_and_confirms_the_selected()
    {
        Company(openingBalance: 1000);
        AddThroughForm("Acme Hardware", "Equipment", 0, 2, tax: 31.2m);
        AddThroughForm("Office Depot", "Office Supplies", 1, 5, tax: 5.53m);
        var page = new ExpensesPageViewModel();
        // 271.20 + 48.03 = 319.23 of expenses against the 1000 opening balance gives 680.77.
        Assert.Equal((680.77m, 1000m), (page.ModalReconcileTotalAmount, page.ModalReconcileExpectedTotal));

        page.FilteredTransactions.Single(t => t.Id == "EXP-001").IsChecked = true;
        page.UpdateSelection();
        page.ExpensesBalanceInput = "700";
        // With EXP-001 selected, the expected balance is 1000 − 271.2 = 728.8, and 700 − 728.8 =
        // −28.8.
        Assert.Equal((271.2m, -28.8m, false), (page.ModalReconcileSelectedAmount, page.ModalReconcileDifference, page.IsExpensesBalanceMatching));
        page.ExpensesBalanceInput = "728.80";
        Assert.True(page.CanConfirmExpensesBalance);
        page.ConfirmExpensesReconciliationCommand.Execute(null);
        // Confirming marks the row and moves the expected total to 728.8, so the difference is 0
        // and there is nothing left to confirm.
        Assert.Equal(("Confirmed", 728.8m, 0m), (page.FilteredTransactions.Single(t => t.Id == "EXP-001").Status, page.ModalReconcileExpectedTotal, page.ModalReconcileDifference));
        Assert.False(page.CanConfirmExpensesBalance);
    }

    [AvaloniaFact]
    public void Receipt_search_task_finds_the_receipt_in_the_mailbox()
    {
        Company();
        AddThroughForm("Acme Hardware", "Equipment", 0, 2, tax: 31.2m, date: new DateTime(2026, 11, 3));
        AddThroughForm("Office Depot", "Office Supplies", 1, 1, date: new DateTime(2026, 11, 3));
        var mailbox = TestApp.NewFolder();
        void Mail(string file, string from, DateTime date, string body)
        {
            // Each mail has a text body and a three-byte PNG attachment.
            var message = new MimeMessage { Subject = "Your receipt", Date = date, Body = new Multipart("mixed")
            {
                new TextPart("plain") { Text = body },
                new MimePart("image", "png") { FileName = "r.png", Content = new MimeContent(new MemoryStream([1, 2, 3])) },
            } };
            message.From.Add(MailboxAddress.Parse(from));
            message.WriteTo(Path.Combine(mailbox, file));
        }
        // The three mails vary the sender, the date and the amount's wording. All carry the same
        // attachment, so the byte check shows that a receipt was copied, not which mail supplied
        // it.
        Mail("a.eml", "Acme Hardware <billing@acmehardware.example>", new DateTime(2026, 11, 10), "Total 271.20"); // a week late
        Mail("b.eml", "Other Shop <x@other.example>", new DateTime(2026, 11, 3), "Total 271.20"); // another sender
        Mail("c.eml", "billing@acmehardware.example", new DateTime(2026, 11, 4), "Order total: 271.20 CAD");
        // The receipt search reads its mailbox folder from this environment variable.
        Environment.SetEnvironmentVariable("ZENTAVIA_MAILBOX_DIR", mailbox);

        var page = new ExpensesPageViewModel();
        page.IsAllSelected = true;
        page.CreateReceiptSearchTasksCommand.Execute(null);
        var acme = Data.Expenses[0];
        Assert.Equal([1, 2, 3], File.ReadAllBytes(acme.ReceiptPath!));
        // One task per selected expense: the Acme one is found, the Office Depot one is not.
        Assert.Equal(["Found", "Not found"], Data.ReceiptSearchTasks.Select(t => t.Status));
        Assert.True(page.FilteredTransactions.Single(t => t.Id == acme.Id).HasReceipt);
        page.ViewReceiptEmailTasksCommand.Execute(null);
        Assert.Equal(2, Form.ReceiptTasks.Count);
    }

    [AvaloniaFact]
    public async Task Ai_reconciliation_selects_what_explains_the_difference_and_reports_errors()
    {
        Company(openingBalance: 1000);
        AddThroughForm("Acme Hardware", "Equipment", 0, 2, tax: 31.2m);
        AddThroughForm("Office Depot", "Office Supplies", 1, 5, tax: 5.53m);
        // Cafe adds 8.5, which is not part of the 680.77 balance.
        AddThroughForm("Cafe", "Meals", 1, 1);
        // 680.77 is 1000 minus EXP-001's 271.20 and EXP-002's 48.03.
        var page = new ExpensesPageViewModel { ExpensesBalanceInput = "680.77", IsAllSelected = true };

        // With no URL set, the command reports an error instead of throwing.
        Environment.SetEnvironmentVariable("ZENTAVIA_AI_URL", null);
        await page.ReconcileSelectedWithAiCommand.ExecuteAsync(null);
        Assert.Equal((true, "AI reconciliation failed: The AI service is not set up."), (page.AiStatusIsError, page.AiStatusMessage));

        // With the AI script running, the same command now reaches a server.
        var server = TestApp.StartStandIn("ai/ai_server.py", "", "ZENTAVIA_AI_URL");
        await page.ReconcileSelectedWithAiCommand.ExecuteAsync(null);
        server.Kill();
        Assert.Equal("The AI selected the 2 transaction(s) that explain the difference.", page.AiStatusMessage);
        // The AI keeps only EXP-001 and EXP-002 selected, and the balance then matches.
        Assert.Equal(["EXP-001", "EXP-002"], page.SelectedTransactions.Select(t => t.Id).Order());
        Assert.Contains("EXP-001 Acme Hardware -271.20 is on the statement.", page.AiOutputLines);
        Assert.True(page.IsExpensesBalanceMatching);
    }
}
