/*
 * Keeps the reconcile figures in step with the checked expense rows and runs the reconcile
 * actions. UpdateSelection in the main page file calls OnSelectionChanged, which recomputes the
 * opening-balance figures and raises the derived balance properties. The typed bank balance is
 * then compared with the confirmed balance as it would stand once the checked, unconfirmed rows
 * are confirmed. Accepting, denying, confirming and generating scheduled expenses each go through
 * App.ExpenseModalsViewModel.Change, with an undo delegate first and an apply delegate second. The
 * AI reconciliation replaces the checked rows with the ones the service names and reports its
 * result through SetAiStatus.
 */
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.AI;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels.Models;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Expenses page's Reconcile menu and balance bar: recurring expenses to accept or deny, the bank balance against the
/// confirmed balance, receipt searches in the mailbox, and the AI reconciliation.
/// </summary>
public partial class ExpensesPageViewModel
{
    /// <summary>
    /// Raw text of the bank balance box. BankBalance parses it on each read, and a change re-raises
    /// the balance-match properties that depend on it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModalReconcileDifference), nameof(IsExpensesBalanceMatching), nameof(CanConfirmExpensesBalance))]
    private string? _expensesBalanceInput;

    /// <summary>
    /// Sum of Total over every checked row, pending or confirmed. It is set in OnSelectionChanged.
    /// </summary>
    [ObservableProperty] private decimal _modalReconcileSelectedAmount;
    /// <summary>
    /// Opening bank balance less all accepted expenses, confirmed or not. Scheduled expenses still
    /// pending acceptance are left out.
    /// </summary>
    [ObservableProperty] private decimal _modalReconcileTotalAmount;

    /// <summary>
    /// Opening bank balance less the confirmed expenses only. ModalReconcileDifference measures the
    /// typed balance against this.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModalReconcileDifference), nameof(IsExpensesBalanceMatching), nameof(CanConfirmExpensesBalance))]
    private decimal _modalReconcileExpectedTotal;

    /// <summary>
    /// With 3 rows checked the text reads "Reconcile (3)" in the current language.
    /// </summary>
    public string ReconcileButtonText => SelectedCount > 0 ? "Reconcile ({0})".TranslateFormat(SelectedCount) : "Reconcile".Translate();

    /// <summary>
    /// Parsed with the invariant culture and NumberStyles.Number, so "1,234.50" gives 1234.50.
    /// Null, empty or unparsable text gives null, which turns off matching and confirming.
    /// </summary>
    private decimal? BankBalance => decimal.TryParse(ExpensesBalanceInput, NumberStyles.Number, CultureInfo.InvariantCulture, out var b) ? b : null;

    /// <summary>The selected expenses not yet confirmed: confirming them takes their totals off the confirmed balance.</summary>
    private List<Transaction> SelectedUnconfirmed => SelectedTransactions.Where(t => !t.Expense.IsConfirmed && !t.Expense.IsPendingAcceptance).ToList();

    /// <summary>The typed bank balance less what the confirmed balance would be once the selected expenses are confirmed (0 before one is typed).</summary>
    public decimal ModalReconcileDifference => BankBalance is { } bank ? bank - (ModalReconcileExpectedTotal - SelectedUnconfirmed.Sum(t => t.Expense.Total)) : 0;

    /// <summary>
    /// Example: an opening balance of 1000 with 300 confirmed gives an expected total of 700.
    /// Checking unconfirmed rows totalling 200 leaves 500, so typing 480 gives a difference of -20
    /// and no match, while typing 500 gives 0 and a match. A missing balance is tested on its own,
    /// because the difference is also 0 then.
    /// </summary>
    public bool IsExpensesBalanceMatching => BankBalance != null && ModalReconcileDifference == 0;

    /// <summary>
    /// Confirming also needs at least one checked row that is neither confirmed nor pending
    /// acceptance.
    /// </summary>
    public bool CanConfirmExpensesBalance => IsExpensesBalanceMatching && SelectedUnconfirmed.Count > 0;

    /// <summary>
    /// AiOutputLines raises no change for this property by itself, so SetAiStatus and the
    /// status-message hook raise it.
    /// </summary>
    public bool HasAiOutput => AiOutputLines.Count > 0 || !string.IsNullOrEmpty(AiStatusMessage);

    partial void OnAiStatusMessageChanged(string? value) => OnPropertyChanged(nameof(HasAiOutput));

    /// <summary>The bar's figures: the selected total, and the opening bank balance less all expenses and less the confirmed ones.</summary>
    partial void OnSelectionChanged()
    {
        // With no company open, every figure falls back to an opening balance of 0 and no
        // expenses.
        var data = App.CompanyManager.CompanyData;
        var opening = data?.Settings.OpeningBankBalance ?? 0;
        var accepted = data?.Expenses.Where(e => !e.IsPendingAcceptance).ToList() ?? [];
        ModalReconcileSelectedAmount = SelectedTransactions.Sum(t => t.Expense.Total);
        ModalReconcileTotalAmount = opening - accepted.Sum(e => e.Total);
        ModalReconcileExpectedTotal = opening - accepted.Where(e => e.IsConfirmed).Sum(e => e.Total);
        // These four properties are computed rather than stored, so they are raised by hand after
        // the figures change.
        OnPropertyChanged(nameof(ReconcileButtonText));
        OnPropertyChanged(nameof(ModalReconcileDifference));
        OnPropertyChanged(nameof(IsExpensesBalanceMatching));
        OnPropertyChanged(nameof(CanConfirmExpensesBalance));
    }

    [RelayCommand]
    private void ConfirmExpensesReconciliation()
    {
        // Captured now, so undo and redo later act on these same expense objects whatever the
        // selection has become.
        var expenses = SelectedUnconfirmed.Select(t => t.Expense).ToList();
        if (!CanConfirmExpensesBalance)
            return;
        App.ExpenseModalsViewModel.Change($"Confirm {expenses.Count} expense(s)", () => expenses.ForEach(e => e.IsConfirmed = false), () => expenses.ForEach(e => e.IsConfirmed = true));
    }

    [RelayCommand]
    private void SetupRecurringExpense() => App.ExpenseModalsViewModel.OpenRecurringModal();

    /// <summary>Makes the expenses of the schedules that have come due; they wait to be accepted or denied.</summary>
    public void SaveRecurringSchedule() => Dispatcher.UIThread.Post(GenerateDueExpenses);

    public void GenerateDueExpenses()
    {
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        // An empty result records nothing, so no empty undo step appears. Undo removes the made
        // expenses from the company list, and redo puts them back through
        // RecordLists.RestoreRecord.
        var made = RecurringExpenses.GenerateDue(data, DateTime.Today);
        if (made.Count > 0)
            App.ExpenseModalsViewModel.Change($"Make {made.Count} scheduled expense(s)", () => made.ForEach(e => data.Expenses.Remove(e)), () => made.ForEach(e => RecordLists.RestoreRecord(data.Expenses, e)));
    }

    /// <summary>
    /// A null row gives an empty list, which Accept ignores.
    /// </summary>
    [RelayCommand]
    private void AcceptScheduledTransaction(Transaction? transaction) => Accept(transaction == null ? [] : [transaction]);

    [RelayCommand]
    private void AcceptScheduledTransactions() => Accept(SelectedTransactions);

    private static void Accept(IEnumerable<Transaction> transactions)
    {
        // Only expenses still pending acceptance are taken, so accepted rows in the selection are
        // ignored. Accepting clears the pending flag, and undo sets it again.
        var expenses = transactions.Select(t => t.Expense).Where(e => e.IsPendingAcceptance).ToList();
        if (expenses.Count > 0)
            App.ExpenseModalsViewModel.Change($"Accept {expenses.Count} scheduled expense(s)",
                () => expenses.ForEach(e => e.IsPendingAcceptance = true), () => expenses.ForEach(e => e.IsPendingAcceptance = false));
    }

    /// <summary>Denied scheduled expenses are taken out; their schedule does not make them again.</summary>
    [RelayCommand]
    private void DenyScheduledTransactions()
    {
        // Only pending rows are denied. With no company open, or none pending, nothing is
        // recorded. The apply step removes them from the company list, and undo restores them.
        var expenses = SelectedTransactions.Select(t => t.Expense).Where(e => e.IsPendingAcceptance).ToList();
        if (App.CompanyManager.CompanyData is { } data && expenses.Count > 0)
            App.ExpenseModalsViewModel.Change($"Deny {expenses.Count} scheduled expense(s)",
                () => expenses.ForEach(e => RecordLists.RestoreRecord(data.Expenses, e)), () => expenses.ForEach(e => data.Expenses.Remove(e)));
    }

    [RelayCommand]
    private void CreateReceiptSearchTasks()
    {
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        // CreateTasks returns how many tasks it made for the checked expenses, and Run returns how
        // many receipts it found. Both counts go into the status line, and Save follows Run so its
        // results are kept.
        var created = ReceiptSearchTaskService.Instance.CreateTasks(data, SelectedTransactions.Select(t => t.Expense));
        var found = ReceiptSearchTaskService.Instance.Run(data);
        ReceiptSearchTaskService.Instance.Save();
        SetAiStatus(["Created {0} receipt search task(s); found {1} receipt(s) in the mailbox.".TranslateFormat(created, found)], null, false);
    }

    [RelayCommand]
    private void ViewReceiptEmailTasks()
    {
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        // The pending searches run before the task list opens, so it shows their latest results.
        ReceiptSearchTaskService.Instance.Run(data);
        ReceiptSearchTaskService.Instance.Save();
        App.ExpenseModalsViewModel.OpenReceiptTasks();
    }

    /// <summary>
    /// Sends the selected expenses, the typed bank balance and the confirmed balance to the AI service, shows its answer, and
    /// selects the expenses it says explain the difference (ready to confirm).
    /// </summary>
    [RelayCommand]
    private async Task ReconcileSelectedWithAi()
    {
        // Without a parsable bank balance there is nothing to reconcile against, so an error
        // status is shown and the service is not called.
        if (BankBalance is not { } bank)
        {
            SetAiStatus([], "Type the bank balance first.".Translate(), true);
            return;
        }
        // Only checked, unconfirmed rows are sent, each Total negated, so an expense of 45.00 goes
        // out as -45.00.
        var request = new AiReconciliationRequest(bank, ModalReconcileExpectedTotal,
            SelectedUnconfirmed.Select(t => new AiReconciliationItem(t.Id, t.Expense.Date, t.Payee, -t.Expense.Total)).ToList());
        AiIsGenerating = true;
        SetAiStatus([], "Asking the AI to reconcile {0} transaction(s)...".TranslateFormat(request.Transactions.Count), false);
        try
        {
            var answer = await AiReconciliationService.ReconcileAsync(request);
            // Every row is rechecked from the answer, not only the ones sent. The AI's matches
            // become the whole selection, and any row it did not name is unchecked.
            foreach (var transaction in _all)
                transaction.IsChecked = answer.MatchedIds.Contains(transaction.Id);
            // Recounts the selection and recomputes the balance bar. When the matches do explain
            // the difference, the bar shows a match and confirming is enabled.
            UpdateSelection();
            SetAiStatus(answer.Lines, answer.MatchedIds.Count > 0
                ? "The AI selected the {0} transaction(s) that explain the difference.".TranslateFormat(answer.MatchedIds.Count)
                : "The AI found no transactions that explain the difference.".Translate(), false);
        }
        catch (Exception ex)
        {
            // Any exception is logged under the network category and shown as an error status. A
            // failure in the call leaves the selection as it was.
            App.ErrorLogger.LogError(ex, Core.Models.Telemetry.ErrorCategory.Network, "Expenses.ReconcileWithAi");
            SetAiStatus([], "AI reconciliation failed: {0}".TranslateFormat(ex.Message), true);
        }
        finally
        {
            // Runs after success and failure alike, so the busy state always ends.
            AiIsGenerating = false;
        }
    }

    private void SetAiStatus(IEnumerable<string> lines, string? status, bool isError)
    {
        // Old lines are cleared first, so each call replaces the whole AI output rather than
        // adding to it.
        AiOutputLines.Clear();
        foreach (var line in lines)
            AiOutputLines.Add(line);
        (AiStatusMessage, AiStatusIsError) = (status, isError);
        // Setting an unchanged status raises nothing, so HasAiOutput is raised here for the case
        // where only the lines changed.
        OnPropertyChanged(nameof(HasAiOutput));
    }
}
