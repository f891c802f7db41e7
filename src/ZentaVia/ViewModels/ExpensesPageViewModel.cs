/*
 * Drives the expense table. Each company expense is wrapped in a Transaction row, the full list is
 * kept in _all, and the visible page is built from it by search ranking, sorting and paging.
 * LoadTransactions rebuilds _all whenever the expense, asset or receipt modal view models report a
 * change, after due scheduled expenses have been generated; checked rows survive the rebuild by
 * ID. Every checkbox change ends in UpdateSelection, which recounts the checked rows and calls
 * OnSelectionChanged in the reconcile part of the class. Row commands hand their work to the App
 * modal view models, and flag changes go through the undoable Change of
 * App.ExpenseModalsViewModel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Platform;
using ZentaVia.Core.Services;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;
using ZentaVia.ViewModels.Models;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Expenses page: the expense table with search, sort, paging, column choice and selection, and the row
/// actions. The expense form and delete are owned by <see cref="ExpenseModalsViewModel"/>; this page reloads on its changes.
/// </summary>
public partial class ExpensesPageViewModel : SortablePageViewModelBase
{
    public ExpensesTableColumnWidths ColumnWidths => App.ExpensesColumnWidths;

    public SelectionState SelectionState { get; } = new() { ShowCheckboxes = true };

    public ReceiptAttachmentService ReceiptAttachmentService { get; } = new();

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterTransactions();

    /// <summary>
    /// Default visibility for each column key under "Expenses". Each column field below loads its
    /// starting value by the same key, and ToCsv exports only the columns shown.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Expenses", new Dictionary<string, bool>
    {
        ["Id"] = true, ["Date"] = true, ["Type"] = false, ["Category"] = true, ["Payee"] = true, ["Description"] = true,
        ["PaymentMethod"] = false, ["Quantity"] = false, ["Amount"] = true, ["Tax"] = true, ["Total"] = true,
        ["ExpectedValue"] = true, ["Status"] = true, ["Actions"] = true,
    });

    [ObservableProperty] private bool _isIdColumnVisible = ColumnDefaults.Load("Id");
    [ObservableProperty] private bool _isDateColumnVisible = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _isTypeColumnVisible = ColumnDefaults.Load("Type");
    [ObservableProperty] private bool _isCategoryColumnVisible = ColumnDefaults.Load("Category");
    [ObservableProperty] private bool _isPayeeColumnVisible = ColumnDefaults.Load("Payee");
    [ObservableProperty] private bool _isDescriptionColumnVisible = ColumnDefaults.Load("Description");
    [ObservableProperty] private bool _isPaymentMethodColumnVisible = ColumnDefaults.Load("PaymentMethod");
    [ObservableProperty] private bool _isQuantityColumnVisible = ColumnDefaults.Load("Quantity");
    [ObservableProperty] private bool _isAmountColumnVisible = ColumnDefaults.Load("Amount");
    [ObservableProperty] private bool _isTaxColumnVisible = ColumnDefaults.Load("Tax");
    [ObservableProperty] private bool _isTotalColumnVisible = ColumnDefaults.Load("Total");
    [ObservableProperty] private bool _isExpectedValueColumnVisible = ColumnDefaults.Load("ExpectedValue");
    [ObservableProperty] private bool _isStatusColumnVisible = ColumnDefaults.Load("Status");
    [ObservableProperty] private bool _isActionsColumnVisible = ColumnDefaults.Load("Actions");

    /// <summary>
    /// Changing the text also raises HasSearchText. The filtering itself waits for the debounce in
    /// OnSearchTextChanged.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSearchText))] private string? _searchText;
    [ObservableProperty] private bool _isAllSelected;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _hasTransactions;

    // The import banner and the AI output.
    [ObservableProperty] private bool _isImporting;
    [ObservableProperty] private string _importStatusText = "";
    [ObservableProperty] private double _importProgressWidth;
    [ObservableProperty] private string _importPercentText = "";
    [ObservableProperty] private bool _aiIsGenerating;
    [ObservableProperty] private string? _aiStatusMessage;
    [ObservableProperty] private bool _aiStatusIsError;

    /// <summary>
    /// Lines of the last AI answer. SetAiStatus clears and refills them.
    /// </summary>
    public ObservableCollection<string> AiOutputLines { get; } = [];

    /// <summary>
    /// Holds only the current page of filtered rows; the full set stays in _all.
    /// </summary>
    public BatchObservableCollection<Transaction> FilteredTransactions { get; } = new();

    public bool HasSearchText => !string.IsNullOrEmpty(SearchText);
    public bool HasSelectedTransactions => SelectedCount > 0;
    /// <summary>
    /// Same test as HasSelectedTransactions. UpdateSelection raises both together.
    /// </summary>
    public bool HasSelectedTransactionsForReconciliation => SelectedCount > 0;
    public bool IsCheckboxColumnVisible => SelectionState.ShowCheckboxes;
    public string EmptyStateText => "Add your first expense, or import the ones you already have.".Translate();

    /// <summary>Asks the user where to write a file: a title and a suggested name in, a path (or null) out. The page view sets it.</summary>
    public Func<string, string, Task<string?>>? PickSaveFile { get; set; }

    /// <summary>
    /// One row for each company expense, in stored order, before search, sort and paging. The
    /// checked state lives on these rows.
    /// </summary>
    private readonly List<Transaction> _all = [];

    public ExpensesPageViewModel()
    {
        // A stored sort must split on '|' into exactly two parts, the second a SortDirection name;
        // otherwise the default sort stays. SaveExpenseSortSettings writes it in this form.
        var sort = UserSettings.Get("Sort.Expenses")?.Split('|');
        if (sort is [var column, var direction] && Enum.TryParse<SortDirection>(direction, out var parsed))
            (SortColumn, SortDirection) = (column, parsed);
        // Gives the base class a page filter matching "Expenses" and LoadTransactions as the
        // refresh to run.
        EnableDeferredUndoRefresh(p => p == "Expenses", LoadTransactions);
        App.ExpenseModalsViewModel.ExpensesChanged += OnExpensesChanged;
        App.AssetModalsViewModel.AssetsChanged += OnExpensesChanged;
        App.ReceiptModalsViewModel.ReceiptsChanged += OnExpensesChanged;
        // Runs the change handler once, so the page starts with due scheduled expenses made and
        // the rows loaded.
        OnExpensesChanged(this, EventArgs.Empty);
    }

    public override void Cleanup()
    {
        // Unsubscribing from the shared App view models stops their events from reaching this page
        // after cleanup.
        base.Cleanup();
        App.ExpenseModalsViewModel.ExpensesChanged -= OnExpensesChanged;
        App.AssetModalsViewModel.AssetsChanged -= OnExpensesChanged;
        App.ReceiptModalsViewModel.ReceiptsChanged -= OnExpensesChanged;
    }

    private void OnExpensesChanged(object? sender, EventArgs e)
    {
        // Due scheduled expenses are made before the reload so they appear in the same rebuild.
        GenerateDueExpenses();
        LoadTransactions();
    }

    /// <summary>Rebuilds the rows from the company's expenses, keeping the rows that were checked.</summary>
    public void LoadTransactions()
    {
        var data = App.CompanyManager.CompanyData;
        // The rows are rebuilt from new objects, so the checked IDs are collected first and
        // carried over. An expense that no longer exists drops out of the selection.
        var checkedIds = _all.Where(t => t.IsChecked).Select(t => t.Id).ToHashSet();
        _all.Clear();
        // With no company open the loop runs over an empty list, so data! is reached only when
        // data is not null. Each row records whether an asset is linked to its expense.
        foreach (var expense in data?.Expenses ?? [])
            _all.Add(new Transaction(expense, ExpenseAssetLink.AssetFor(data!, expense.Id) != null) { IsChecked = checkedIds.Contains(expense.Id) });
        HasTransactions = _all.Count > 0;
        // The selection is recounted before filtering, so the counts and the balance bar match the
        // rebuilt rows.
        UpdateSelection();
        FilterTransactions();
    }

    private void FilterTransactions()
    {
        // Works on a copy, so ranking and sorting never reorder _all.
        var results = _all.ToList();
        if (!string.IsNullOrWhiteSpace(SearchText))
            results = LevenshteinDistance.RankBySearch(results, SearchText, t => new[] { t.Category, t.Payee, t.Description, t.Id }).ToList();
        // With a search and no sort direction the ranking order is kept. Otherwise the chosen
        // column sort applies, with the expense date as the fallback key.
        if (string.IsNullOrWhiteSpace(SearchText) || SortDirection != SortDirection.None)
        {
            // The ExpectedValue column shows whether a receipt is present, so it sorts by
            // HasReceipt, just as ToCsv exports it under "Receipt".
            results = SortHelper.ApplySort(results, SortColumn, SortDirection, new Dictionary<string, Func<Transaction, object?>>
            {
                ["Id"] = t => t.Id,
                ["Date"] = t => t.Expense.Date,
                ["Category"] = t => t.Category,
                ["Payee"] = t => t.Payee,
                ["Description"] = t => t.Description,
                ["PaymentMethod"] = t => t.PaymentMethod,
                ["Quantity"] = t => t.Quantity,
                ["Amount"] = t => t.Expense.Amount,
                ["Tax"] = t => t.Expense.Tax,
                ["Total"] = t => t.Expense.Total,
                ["ExpectedValue"] = t => t.HasReceipt,
                ["Status"] = t => t.Status,
            }, t => t.Expense.Date);
            if (SortDirection == SortDirection.None)
                results.Reverse();
        }
        // Paginate, from the base class, cuts the result to the current page, and ReplaceAll puts
        // those rows in place of the previous ones.
        FilteredTransactions.ReplaceAll(Paginate(results, "expense"));
    }

    /// <summary>
    /// Each change restarts the debounce. When it fires, paging returns to the first page, because
    /// the old page number may lie past the end of the new results.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterTransactions();
    });

    partial void OnIsAllSelectedChanged(bool value)
    {
        // UpdateSelection sets IsAllSelected itself, and without this guard that would re-enter
        // here and check or uncheck every row. Example: unchecking one of five rows makes
        // IsAllSelected false, which would otherwise clear all five.
        if (_updatingSelection)
            return;
        foreach (var transaction in _all)
            transaction.IsChecked = value;
        UpdateSelection();
    }

    private bool _updatingSelection;

    /// <summary>Counts the checked rows after a checkbox changed.</summary>
    public void UpdateSelection()
    {
        _updatingSelection = true;
        SelectedCount = _all.Count(t => t.IsChecked);
        // An empty table is never all selected, so the header box stays clear when there are no
        // rows.
        IsAllSelected = _all.Count > 0 && SelectedCount == _all.Count;
        _updatingSelection = false;
        OnPropertyChanged(nameof(HasSelectedTransactions));
        OnPropertyChanged(nameof(HasSelectedTransactionsForReconciliation));
        // Hands off to the reconcile part of the class, which recomputes the balance bar.
        OnSelectionChanged();
    }

    partial void OnSelectionChanged();

    /// <summary>
    /// Built fresh on each read, so callers get a snapshot that later checkbox changes do not
    /// alter.
    /// </summary>
    public IReadOnlyList<Transaction> SelectedTransactions => _all.Where(t => t.IsChecked).ToList();

    /// <summary>
    /// A null column is saved as null. Otherwise the value reads column|direction, the form the
    /// constructor parses.
    /// </summary>
    public void SaveExpenseSortSettings() =>
        UserSettings.Set("Sort.Expenses", SortColumn == null ? null : $"{SortColumn}|{SortDirection}");

    [RelayCommand]
    private void ClearSearch() => SearchText = "";

    [RelayCommand]
    private void AddTransaction() => App.ExpenseModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void EditTransaction(Transaction? transaction)
    {
        if (transaction != null)
            App.ExpenseModalsViewModel.OpenEditModal(transaction.Id);
    }

    [RelayCommand]
    private void DuplicateTransaction(Transaction? transaction)
    {
        if (transaction != null)
            App.ExpenseModalsViewModel.OpenDuplicateModal(transaction.Id);
    }

    /// <summary>A row's delete deletes that row; the toolbar's (no row) deletes the checked rows.</summary>
    [RelayCommand]
    private async Task DeleteTransaction(Transaction? transaction)
    {
        // The IDs are taken before the await, so the delete acts on the rows checked at the moment
        // of the click.
        var ids = transaction != null ? [transaction.Id] : SelectedTransactions.Select(t => t.Id).ToList();
        await App.ExpenseModalsViewModel.DeleteAsync(ids);
    }

    [RelayCommand]
    private void ViewReceipt(Transaction? transaction)
    {
        if (transaction != null)
            App.ExpenseModalsViewModel.OpenReceiptViewer(transaction.Id);
    }

    [RelayCommand]
    private void CreateAssetFromTransaction(Transaction? transaction)
    {
        if (transaction != null)
            App.AssetModalsViewModel.OpenForExpense(transaction.Id);
    }

    /// <summary>
    /// The four flag commands share SetFlag, each passing its flag's getter, its setter and the
    /// value to set.
    /// </summary>
    [RelayCommand]
    private void MarkAssetLost(Transaction? transaction) => SetFlag(transaction, "Mark expense '{0}' lost/damaged", e => e.IsLostDamaged, (e, v) => e.IsLostDamaged = v, true);

    [RelayCommand]
    private void UndoAssetLost(Transaction? transaction) => SetFlag(transaction, "Undo lost/damaged of expense '{0}'", e => e.IsLostDamaged, (e, v) => e.IsLostDamaged = v, false);

    [RelayCommand]
    private void MarkAssetReturned(Transaction? transaction) => SetFlag(transaction, "Mark expense '{0}' returned", e => e.IsReturned, (e, v) => e.IsReturned = v, true);

    [RelayCommand]
    private void UndoAssetReturn(Transaction? transaction) => SetFlag(transaction, "Undo return of expense '{0}'", e => e.IsReturned, (e, v) => e.IsReturned = v, false);

    private static void SetFlag(Transaction? transaction, string description, Func<Expense, bool> get, Action<Expense, bool> set, bool value)
    {
        // A missing row, or a flag already at the wanted value, records nothing, so no empty undo
        // step appears.
        if (transaction?.Expense is not { } expense || get(expense) == value)
            return;
        // The expense ID fills the description's placeholder. Undo writes the opposite value back,
        // and redo writes the wanted one.
        App.ExpenseModalsViewModel.Change(string.Format(description, expense.Id), () => set(expense, !value), () => set(expense, value));
    }

    /// <summary>Writes the checked rows, with the columns shown, to a CSV file the user picks.</summary>
    [RelayCommand]
    private async Task ExportExpenses()
    {
        // Nothing happens when no rows are checked, when the view has set no picker, or when the
        // picker is cancelled.
        if (SelectedCount == 0 || PickSaveFile == null || await PickSaveFile("Export Expenses".Translate(), "expenses.csv") is not { } path)
            return;
        try
        {
            File.WriteAllText(path, ToCsv(SelectedTransactions));
        }
        catch (Exception ex)
        {
            // A write failure is logged under the file-system category. Nothing here reports it to
            // the user.
            App.ErrorLogger.LogError(ex, Core.Models.Telemetry.ErrorCategory.FileSystem, "Expenses.Export");
        }
    }

    public string ToCsv(IEnumerable<Transaction> rows)
    {
        // Each column pairs a header, its visibility flag and how its value is read. Hidden
        // columns are dropped, so the file's columns follow the table's.
        var columns = new (string Header, bool Shown, Func<Transaction, object> Value)[]
        {
            ("ID", IsIdColumnVisible, t => t.Id), ("Date", IsDateColumnVisible, t => t.Expense.Date.ToString("yyyy-MM-dd")),
            ("Type", IsTypeColumnVisible, t => t.TransactionType), ("Category", IsCategoryColumnVisible, t => t.Category),
            ("Payee", IsPayeeColumnVisible, t => t.Payee), ("Description", IsDescriptionColumnVisible, t => t.Description),
            ("Payment Method", IsPaymentMethodColumnVisible, t => t.PaymentMethod), ("Quantity", IsQuantityColumnVisible, t => t.Quantity.ToString(CultureInfo.InvariantCulture)),
            ("Amount", IsAmountColumnVisible, t => t.Expense.Amount), ("Tax", IsTaxColumnVisible, t => t.Expense.Tax),
            ("Total", IsTotalColumnVisible, t => t.Expense.Total), ("Receipt", IsExpectedValueColumnVisible, t => t.HasReceipt ? "Yes" : "No"),
            ("Status", IsStatusColumnVisible, t => t.Status),
        }.Where(c => c.Shown).ToList();
        static string Field(object value)
        {
            // Decimals always get two places in invariant form, so 12.5 becomes 12.50. Dates are
            // already formatted above as yyyy-MM-dd.
            var text = value is decimal amount ? amount.ToString("0.00", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            // Text holding a comma, a quote or a newline is wrapped in quotes with inner quotes
            // doubled, so He said "hi" becomes "He said ""hi""".
            return text.IndexOfAny([',', '"', '\n']) >= 0 ? $"\"{text.Replace("\"", "\"\"")}\"" : text;
        }
        // Headers are translated into the current language; the values are written as they are.
        var csv = new StringBuilder().AppendLine(string.Join(",", columns.Select(c => Field(c.Header.Translate()))));
        foreach (var row in rows)
            csv.AppendLine(string.Join(",", columns.Select(c => Field(c.Value(row)))));
        return csv.ToString();
    }

    [RelayCommand]
    private void OpenReceiptLibrary() => Views.MainWindow.Navigate("Receipts");

    /// <summary>Scans a picked receipt; its review saves the expense it describes.</summary>
    [RelayCommand]
    private async Task AddTransactionsFromFiles()
    {
        // A cancelled picker gives null, and nothing is scanned.
        if (await ReceiptFiles.PickReceiptAsync() is { } path)
            await App.ReceiptModalsViewModel.ScanAsync(path);
    }

    /// <summary>
    /// The address comes from the RECEIPTS_SITE_URL setting, with a built-in default when that
    /// setting is absent.
    /// </summary>
    [RelayCommand]
    private void OpenReceiptsImportBrowser() => SystemOpener.Open(ApiConfig.Setting("RECEIPTS_SITE_URL", "https://bookkeeping.example/receipts/"));

    /// <summary>Import: the before-you-import prompt, the file picker, then the import analysis.</summary>
    [RelayCommand]
    private Task ImportExpenses() => App.ImportMappingDialogViewModel.StartSpreadsheetImportAsync();
}
