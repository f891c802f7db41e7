/*
 * Drives the expense form and its side panels: line items, recurring schedules, receipt viewing,
 * receipt search tasks and deletion. OpenAddModal, OpenEditModal and OpenDuplicateModal call Fill,
 * which resets the form from an expense and sets _editing to decide whether Save edits that
 * instance or creates a new record. Each line item is an ExpenseLineItemViewModel whose Changed
 * event refreshes the form's totals, and a line can ask the product modals for a new product. Save
 * builds an Expense from the fields and then adds a recurring schedule, edits in place, or adds
 * the expense with a new id. Edits and deletions go through Record, which passes OnExpensesChanged
 * to the change recorder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Enums;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One line of the expense form: a product, how many, the price of one.</summary>
public partial class ExpenseLineItemViewModel : ObservableObject
{
    [ObservableProperty] private Product? _selectedProduct;
    [ObservableProperty] private bool _hasProductError;
    /// <summary>
    /// Starts at one; OnQuantityChanged keeps the value a whole number of at least one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubtotalDisplay))] private decimal? _quantity = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SubtotalDisplay))] private decimal? _price;

    public event EventHandler? Changed;

    /// <summary>An empty quantity counts as one and an empty price as nothing.</summary>
    public decimal Subtotal => (Quantity ?? 1) * (Price ?? 0);

    public string SubtotalDisplay => CurrencyInfo.FormatAmount(Subtotal, CurrencyService.CurrentCurrencyCode);

    /// <summary>A chosen product clears the error and, on a line with no price yet, brings its cost price.</summary>
    partial void OnSelectedProductChanged(Product? value)
    {
        if (value == null)
            return;
        HasProductError = false;
        // A price the user has typed is kept; only an empty or zero price takes the product's
        // cost.
        if (Price is null or 0)
            Price = value.CostPrice;
    }

    /// <summary>A quantity is a whole number of at least one.</summary>
    partial void OnQuantityChanged(decimal? value)
    {
        // A bad value is replaced, which runs this method again with a valid value that then
        // raises Changed, so each settled value raises the event once. For example, 2.6 becomes 3,
        // 2.5 rounds to even and becomes 2, 0.4 rounds to 0 and is raised to 1, and -3 becomes 1.
        // A null quantity is left alone and counts as one in Subtotal.
        if (value is { } quantity && (quantity < 1 || quantity != decimal.Truncate(quantity)))
            Quantity = Math.Max(1, Math.Round(quantity));
        else
            Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnPriceChanged(decimal? value) => Changed?.Invoke(this, EventArgs.Empty);
}

/// <summary>One receipt search task as the tasks list shows it.</summary>
public record ReceiptSearchTaskItem(ReceiptSearchTask Task, Expense? Expense)
{
    /// <summary>
    /// When no expense has the task's id, the title is only that id.
    /// </summary>
    public string Title => Expense is { } e ? $"{e.Id} · {e.Payee} · {CurrencyInfo.FormatAmount(e.Total, e.OriginalCurrency)}" : Task.ExpenseId;
    public string Status => Task.Status.Translate();
    /// <summary>
    /// Shows where the receipt was found, or otherwise when the search was created.
    /// </summary>
    public string Detail => Task.FoundIn ?? DateFormatService.Format(Task.CreatedAt);
}

/// <summary>
/// The expense form shared by the Expenses page: add, edit and duplicate with line items, and delete with confirmation.
/// Every change is undoable and raises <see cref="ExpensesChanged"/>.
/// </summary>
public partial class ExpenseModalsViewModel : ViewModelBase
{
    /// <summary>
    /// Rebuilt on every read from the built-in categories plus those named by automation rules;
    /// Union drops the duplicates.
    /// </summary>
    public IReadOnlyList<string> Categories => ExpenseCategories.All.Union(AutomationRuleService.Instance.Rules.Select(r => r.Category)).ToList();
    public IReadOnlyList<string> PaymentMethods => ExpenseCategories.PaymentMethods;

    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private string _modalTitle = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateError))] private DateTimeOffset? _date;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PayeeError))] private string _payee = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CategoryError))] private string? _category;
    [ObservableProperty] private string? _paymentMethod;
    [ObservableProperty] private string _description = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalDisplay))] private decimal? _tax;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReceipt))] private string? _receiptPath;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateError), nameof(PayeeError), nameof(CategoryError), nameof(EndDateError))] private bool _showValidation;
    [ObservableProperty] private IReadOnlyList<Product> _products = [];
    [ObservableProperty] private IReadOnlyList<string> _supplierNames = [];
    [ObservableProperty] private bool _isRecurring;
    [ObservableProperty] private RecurrenceFrequency _frequency = RecurrenceFrequency.Monthly;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EndDateError))] private DateTimeOffset? _endDate;
    [ObservableProperty] private bool _isReceiptTasksOpen;
    [ObservableProperty] private IReadOnlyList<ReceiptSearchTaskItem> _receiptTasks = [];
    [ObservableProperty] private bool _isReceiptViewerOpen;
    [ObservableProperty] private string? _viewedReceiptPath;

    /// <summary>
    /// Fill keeps at least one line here, and RemoveSelectedItem never removes the last one.
    /// </summary>
    public ObservableCollection<ExpenseLineItemViewModel> Items { get; } = [];

    /// <summary>
    /// Holds the expense being edited, or null for add, duplicate and recurring. ApplyCategoryRule
    /// and Save both branch on it.
    /// </summary>
    private Expense? _editing;

    public event EventHandler? ExpensesChanged;

    public IReadOnlyList<RecurrenceFrequency> Frequencies { get; } = Enum.GetValues<RecurrenceFrequency>();

    /// <summary>
    /// A null end date or a null start date never gives an error, since a lifted comparison with
    /// null is false.
    /// </summary>
    public string? EndDateError => ShowValidation && IsRecurring && EndDate < Date ? "The last date cannot be before the first.".Translate() : null;

    public string? DateError => ShowValidation && Date == null ? "Choose the date of the expense.".Translate() : null;
    public string? PayeeError => ShowValidation && string.IsNullOrWhiteSpace(Payee) ? "Enter who was paid.".Translate() : null;
    public string? CategoryError => ShowValidation && string.IsNullOrEmpty(Category) ? "Choose a category.".Translate() : null;
    public bool HasReceipt => !string.IsNullOrEmpty(ReceiptPath);
    public decimal Subtotal => Items.Sum(i => i.Subtotal);
    public string SubtotalDisplay => CurrencyInfo.FormatAmount(Subtotal, CurrencyService.CurrentCurrencyCode);
    /// <summary>
    /// Tax is added to the line subtotal, and an empty tax counts as zero.
    /// </summary>
    public string TotalDisplay => CurrencyInfo.FormatAmount(Subtotal + (Tax ?? 0), CurrencyService.CurrentCurrencyCode);

    partial void OnPayeeChanged(string value) => ApplyCategoryRule();

    partial void OnDescriptionChanged(string value) => ApplyCategoryRule();

    /// <summary>A new expense takes the category of the first category rule (Settings) its payee or description holds.</summary>
    private void ApplyCategoryRule()
    {
        // Each change to the payee or description can overwrite Category when a rule matches; with
        // no match the category stays. Fill assigns Description after Category, so a matching rule
        // can replace the filled category of a new or duplicated expense.
        if (_editing == null && AutomationRuleService.Instance.CategoryFor(Payee, Description) is { } category)
            Category = category;
    }

    public void OpenAddModal()
    {
        Fill(new Expense { Date = DateTime.Today }, null);
        ModalTitle = "Add Expense".Translate();
    }

    /// <summary>The form for a recurring expense: the date is its first due date; each due date makes an expense to accept.</summary>
    public void OpenRecurringModal()
    {
        // OpenAddModal runs first because Fill turns IsRecurring off.
        OpenAddModal();
        IsRecurring = true;
        ModalTitle = "Set up recurring expense".Translate();
    }

    public void OpenReceiptTasks()
    {
        var data = Data;
        // Lists the newest tasks first, each paired with its expense, or with null when no expense
        // has that id.
        ReceiptTasks = data?.ReceiptSearchTasks.OrderByDescending(t => t.CreatedAt).Select(t => new ReceiptSearchTaskItem(t,
            data.Expenses.FirstOrDefault(e => e.Id == t.ExpenseId))).ToList() ?? [];
        IsReceiptTasksOpen = true;
    }

    [RelayCommand]
    private void CloseReceiptTasks() => IsReceiptTasksOpen = false;

    public void OpenEditModal(string id)
    {
        if (Find(id) is not { } expense)
            return;
        Fill(expense, expense);
        ModalTitle = "Edit Expense".Translate();
    }

    /// <summary>A new expense filled in from another, dated today.</summary>
    public void OpenDuplicateModal(string id)
    {
        if (Find(id) is not { } expense)
            return;
        // The clone lets the date change without touching the original. Because Fill gets null for
        // editing, Save adds the copy under a new id.
        var copy = expense.Clone();
        copy.Date = DateTime.Today;
        Fill(copy, null);
        ModalTitle = "Duplicate Expense".Translate();
    }

    public void OpenReceiptViewer(string id)
    {
        if (Find(id)?.ReceiptPath is not { } path)
            return;
        ViewedReceiptPath = path;
        IsReceiptViewerOpen = true;
    }

    [RelayCommand]
    private void CloseReceiptViewer() => IsReceiptViewerOpen = false;

    [RelayCommand]
    private void Close() => IsModalOpen = false;

    [RelayCommand]
    private void AddItem() => AddLine(new ExpenseLineItemViewModel());

    [RelayCommand]
    private void RemoveSelectedItem(ExpenseLineItemViewModel? item)
    {
        // The last line stays, so the form always has one to fill.
        if (item == null || Items.Count <= 1)
            return;
        // The line is unhooked before removal so it cannot refresh the totals later.
        item.Changed -= OnLineChanged;
        Items.Remove(item);
        OnLineChanged(null, EventArgs.Empty);
    }

    [RelayCommand]
    private void RemoveReceipt() => ReceiptPath = null;

    /// <summary>Opens the product form; the product it saves is chosen on this line.</summary>
    [RelayCommand]
    private void CreateProduct(ExpenseLineItemViewModel? item)
    {
        // The line is remembered until the next product change arrives, and OnProductsChanged then
        // clears it.
        _productLine = item;
        OpenProductForm();
    }

    private ExpenseLineItemViewModel? _productLine;

    private void OpenProductForm()
    {
        // The flag limits the subscription to once per instance, however often the form is opened,
        // and the handler keeps refreshing Products on later changes.
        if (!_watchingProducts)
        {
            _watchingProducts = true;
            App.ProductModalsViewModel.ProductsChanged += OnProductsChanged;
        }
        App.ProductModalsViewModel.OpenAddModal();
    }

    private bool _watchingProducts;

    /// <summary>A product saved from this form joins the list and is chosen on the line that asked for it.</summary>
    private void OnProductsChanged(object? sender, EventArgs e)
    {
        // Holds the products present before the change. The first product, in name order, that is
        // not among them is taken as the one just added.
        var known = Products.ToHashSet();
        Products = Data?.Products.OrderBy(p => p.Name).ToList() ?? [];
        if (_productLine != null && Products.FirstOrDefault(p => !known.Contains(p)) is { } added)
            _productLine.SelectedProduct = added;
        // Cleared so that later product changes from elsewhere do not pick a product on this line.
        _productLine = null;
    }

    [RelayCommand]
    private void Save()
    {
        ShowValidation = true;
        foreach (var item in Items)
            item.HasProductError = item.SelectedProduct == null;
        if (Data is not { } data || DateError != null || EndDateError != null || PayeeError != null || CategoryError != null || Items.Any(i => i.HasProductError))
            return;
        // Date is non-null here because DateError passed. The supplier is the one whose name
        // equals the trimmed payee, ignoring case, or none. An edited expense keeps its currency
        // while a new one takes the current currency, and an empty quantity is saved as 1 and an
        // empty price as 0.
        var values = new Expense
        {
            Date = Date!.Value.Date, Payee = Payee.Trim(), Category = Category!, PaymentMethod = PaymentMethod ?? "",
            Description = Description.Trim(), Notes = Notes.Trim(), Tax = Tax ?? 0, ReceiptPath = ReceiptPath,
            SupplierId = data.Suppliers.FirstOrDefault(s => s.Name.Equals(Payee.Trim(), StringComparison.OrdinalIgnoreCase))?.Id,
            OriginalCurrency = _editing?.OriginalCurrency ?? CurrencyService.CurrentCurrencyCode,
            LineItems = Items.Select(i => new LineItem { ProductId = i.SelectedProduct!.Id, Description = i.SelectedProduct.Name, Quantity = i.Quantity ?? 1, UnitPrice = i.Price ?? 0 }).ToList(),
        };
        // The amount is the sum of the line totals; tax is stored separately.
        values.Amount = values.LineItems.Sum(l => l.Total);
        // For example, lines for Paper and Ink with no description give the description "Paper,
        // Ink".
        if (string.IsNullOrEmpty(values.Description))
            values.Description = string.Join(", ", values.LineItems.Select(l => l.Description));
        // Recurring takes precedence over editing: the values become the template of a new
        // schedule, and no expense is written.
        if (IsRecurring)
            AddSchedule(data, values);
        else if (_editing is { } expense)
        {
            var before = expense.Clone();
            Copy(values, expense);
            // after is a full clone of the saved instance, so redo restores exactly what this save
            // produced.
            var after = expense.Clone();
            Record($"Edit expense '{expense.Id}'", () => Copy(before, expense), () => Copy(after, expense));
        }
        else
            Add(data, values);
        IsModalOpen = false;
    }

    /// <summary>Keeps a new schedule (undoably); its due expenses are made when the Expenses page next looks.</summary>
    private void AddSchedule(CompanyData data, Expense template)
    {
        // The first due date is the form's date, and an empty end date stays null.
        var schedule = new RecurringExpenseSchedule
        {
            Id = new IdGenerator(data).NextRecurringExpenseId(), Frequency = Frequency, StartDate = template.Date, EndDate = EndDate?.Date, Template = template,
        };
        AddRecord(data.RecurringExpenses, schedule, $"Add recurring expense '{schedule.Id}'", OnExpensesChanged);
    }

    /// <summary>Adds an expense with a new id, undoably.</summary>
    private void Add(CompanyData data, Expense expense)
    {
        // The id comes from the company data at the moment of adding.
        expense.Id = new IdGenerator(data).NextExpenseId();
        AddRecord(data.Expenses, expense, $"Add expense '{expense.Id}'", OnExpensesChanged);
    }

    /// <summary>Deletes the expenses after the user confirms; one undo brings them all back.</summary>
    public async Task DeleteAsync(IReadOnlyList<string> ids)
    {
        try
        {
            if (Data is not { } data)
                return;
            // Ids that match nothing are skipped, and if none match no dialog appears.
            var expenses = data.Expenses.Where(e => ids.Contains(e.Id)).ToList();
            if (expenses.Count == 0)
                return;
            var message = expenses.Count == 1
                ? "Are you sure you want to delete this expense?\n\n{0}".TranslateFormat($"{expenses[0].Id} {expenses[0].Payee}")
                : "Are you sure you want to delete these {0} expenses?".TranslateFormat(expenses.Count);
            if (!await ConfirmDeleteAsync("Delete Expense".Translate(), message))
                return;
            // Each expense is removed on its own, but the single Record call makes one undo step
            // that restores them all.
            expenses.ForEach(e => RecordLists.RemoveRecord(data.Expenses, e));
            Record($"Delete {expenses.Count} expense(s)", () => expenses.ForEach(e => RecordLists.RestoreRecord(data.Expenses, e)),
                () => expenses.ForEach(e => RecordLists.RemoveRecord(data.Expenses, e)));
        }
        catch (Exception ex)
        {
            // Failures are logged here instead of being thrown to the awaiting caller.
            App.ErrorLogger.LogError(ex, ErrorCategory.UI, "Expense.Delete");
        }
    }

    /// <summary>Makes a change to the expenses that undo takes back, saves it and tells the pages.</summary>
    public void Change(string description, Action undo, Action redo)
    {
        // redo also makes the first change, so one action serves both the change itself and every
        // later redo.
        redo();
        Record(description, undo, redo);
    }

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private static Expense? Find(string id) => Data?.Expenses.FirstOrDefault(e => e.Id == id);

    private void Fill(Expense expense, Expense? editing)
    {
        // _editing is set first, so ApplyCategoryRule already sees add versus edit while the
        // fields below are assigned.
        _editing = editing;
        (IsRecurring, Frequency, EndDate) = (false, RecurrenceFrequency.Monthly, null);
        Products = Data?.Products.OrderBy(p => p.Name).ToList() ?? [];
        SupplierNames = Data?.Suppliers.Select(s => s.Name).Order().ToList() ?? [];
        // Validation is hidden before the new values arrive. An empty category or payment method
        // becomes null, so the pickers show no choice.
        ShowValidation = false;
        (Date, Payee, Category, PaymentMethod, Description, Notes, Tax, ReceiptPath) = (new DateTimeOffset(expense.Date), expense.Payee,
            expense.Category == "" ? null : expense.Category, expense.PaymentMethod == "" ? null : expense.PaymentMethod,
            expense.Description, expense.Notes, expense.Tax, expense.ReceiptPath);
        // Old lines are unhooked before Clear so they cannot refresh this form's totals again.
        foreach (var item in Items)
            item.Changed -= OnLineChanged;
        Items.Clear();
        // The product is set before the price, so the cost price it brings is overwritten by the
        // saved unit price. A product no longer in the list leaves the line empty, and Save then
        // flags it.
        foreach (var line in expense.LineItems)
            AddLine(new ExpenseLineItemViewModel { SelectedProduct = Products.FirstOrDefault(p => p.Id == line.ProductId), Quantity = line.Quantity, Price = line.UnitPrice });
        // An expense with no lines still gets one empty line.
        if (Items.Count == 0)
            AddLine(new ExpenseLineItemViewModel());
        IsModalOpen = true;
    }

    private void AddLine(ExpenseLineItemViewModel item)
    {
        item.Changed += OnLineChanged;
        Items.Add(item);
        // Totals are refreshed straight away, because a new line changes the subtotal before it
        // ever raises Changed.
        OnLineChanged(null, EventArgs.Empty);
    }

    private void OnLineChanged(object? sender, EventArgs e)
    {
        // Subtotal itself is not announced; only the two display strings are.
        OnPropertyChanged(nameof(SubtotalDisplay));
        OnPropertyChanged(nameof(TotalDisplay));
    }

    /// <summary>The fields the form edits; the expense's state (schedule, confirmed, lost, returned) stays.</summary>
    private static void Copy(Expense from, Expense to) =>
        (to.Date, to.Payee, to.SupplierId, to.Category, to.PaymentMethod, to.Description, to.Notes, to.Tax, to.Amount, to.ReceiptPath, to.LineItems, to.OriginalCurrency) =
        (from.Date, from.Payee, from.SupplierId, from.Category, from.PaymentMethod, from.Description, from.Notes, from.Tax, from.Amount, from.ReceiptPath,
            from.LineItems.Select(l => l.Clone()).ToList(), from.OriginalCurrency);

    /// <summary>
    /// Edits and deletions route through here so that the recorder is always given
    /// OnExpensesChanged.
    /// </summary>
    private void Record(string description, Action undo, Action redo) => RecordChange(description, undo, redo, OnExpensesChanged);

    private void OnExpensesChanged() => ExpensesChanged?.Invoke(this, EventArgs.Empty);
}
