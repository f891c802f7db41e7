/*
 * Builds the rows of the Invoices page from the open company's data, then searches, sorts and
 * pages them for display, with a second table of recurring invoices ordered by next date.
 * LoadInvoices rebuilds every row and keeps the full list in _allInvoices; FilterInvoices turns
 * that list into the shown page, so search, sort and page changes skip the rebuild. The page
 * reloads when InvoiceModalsViewModel raises InvoicesChanged or a deferred undo refresh names
 * Invoices, and its row commands pass the row's id to that shared view model.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Services;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Invoices table.</summary>
public class InvoiceDisplayItem
{
    public string Id { get; init; } = "";
    public string CustomerDisplayName { get; init; } = "";
    /// <summary>
    /// Upper-cased first letters of the first two words: "north river trading" gives "NR"; an empty
    /// name gives an empty string.
    /// </summary>
    public string CustomerInitials => string.Concat(CustomerDisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    public bool HasLogo => CustomerLogo != null;
    public IImage? CustomerLogo { get; init; }
    /// <summary>
    /// The raw values are kept next to their formatted text so sorting uses dates and amounts, not
    /// strings.
    /// </summary>
    public DateTime IssueDateValue { get; init; }
    public DateTime DueDateValue { get; init; }
    public decimal TotalValue { get; init; }
    public string IssueDate => DateFormatService.Format(IssueDateValue);
    public string DueDate => DateFormatService.Format(DueDateValue);
    public string Total { get; init; } = "";

    /// <summary>The status's English name ("Partially Paid"...), translated by the row.</summary>
    public string Status { get; init; } = "";

    public bool IsHighlighted { get; init; }
    /// <summary>
    /// The Can flags are worked out when the rows are built, so they reflect each invoice as of
    /// that load.
    /// </summary>
    public bool CanContinue { get; init; }
    public bool CanRecordPayment { get; init; }
    public bool CanRefund { get; init; }
}

/// <summary>One row of the recurring invoices table.</summary>
public class RecurringInvoiceDisplayItem
{
    public string Id { get; init; } = "";
    public string Header { get; init; } = "";
    public string Date { get; init; } = "";
    public string CustomerName { get; init; } = "";
    /// <summary>
    /// Shows a dash when the recurring invoice has made no invoice yet.
    /// </summary>
    public string InvoiceNumber { get; init; } = "";
    public string Total { get; init; } = "";
    public bool ShowInvoicePreview => true;
    public bool IsPaused { get; init; }
}

/// <summary>
/// The Invoices page: the invoice table (search, sort, paging, column choice) and the recurring invoices below it.
/// Opening it makes the drafts of recurring invoices that are due. The modals are <see cref="InvoiceModalsViewModel"/>'s.
/// </summary>
public partial class InvoicesPageViewModel : SortablePageViewModelBase
{
    public InvoicesTableColumnWidths ColumnWidths => App.InvoicesColumnWidths;

    public RecurringInvoicesColumnWidths InvoiceColumnState => App.RecurringInvoicesColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterInvoices();

    /// <summary>
    /// Every column is visible by default; the Show properties below take their starting values
    /// through ColumnDefaults.Load.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Invoices", new Dictionary<string, bool>
    {
        ["Id"] = true, ["Customer"] = true, ["Date"] = true, ["DueDate"] = true, ["Total"] = true, ["Status"] = true,
    });

    [ObservableProperty] private bool _showIdColumn = ColumnDefaults.Load("Id");
    [ObservableProperty] private bool _showCustomerColumn = ColumnDefaults.Load("Customer");
    [ObservableProperty] private bool _showDateColumn = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _showDueDateColumn = ColumnDefaults.Load("DueDate");
    [ObservableProperty] private bool _showTotalColumn = ColumnDefaults.Load("Total");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private string? _searchQuery;
    [ObservableProperty] private string? _message;

    public BatchObservableCollection<InvoiceDisplayItem> Invoices { get; } = new();
    public BatchObservableCollection<RecurringInvoiceDisplayItem> RecurringInvoices { get; } = new();

    /// <summary>Invoices can be changed while a company is open.</summary>
    public bool CanModifyInvoices => App.CompanyManager.CompanyData != null;

    public bool CanSendEmails => App.InvoiceModalsViewModel.CanSendEmails;

    private readonly List<InvoiceDisplayItem> _allInvoices = [];

    public InvoicesPageViewModel()
    {
        // Opening the page runs GenerateDue for today and marks the company modified only when it
        // returned at least one item.
        if (App.CompanyManager.CompanyData is { } data && InvoiceRules.GenerateDue(data, DateTime.Today).Count > 0)
            data.MarkAsModified();
        LoadInvoices();
        // Reloads the rows when a deferred undo refresh is for Invoices.
        EnableDeferredUndoRefresh(p => p == "Invoices", LoadInvoices);
        // The modals view model is shared across the app, so Cleanup removes this subscription.
        App.InvoiceModalsViewModel.InvoicesChanged += OnInvoicesChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.InvoiceModalsViewModel.InvoicesChanged -= OnInvoicesChanged;
    }

    private void OnInvoicesChanged(object? sender, EventArgs e) => LoadInvoices();

    private void LoadInvoices()
    {
        // Cleared first; without a company the method stops here.
        _allInvoices.Clear();
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        var currency = data.Settings.Localization.Currency;
        // A missing customer shows as an empty name.
        string CustomerName(string id) => data.Customers.FirstOrDefault(c => c.Id == id)?.Name ?? "";
        foreach (var invoice in data.Invoices)
        {
            // Status is worked out for today, so an invoice can show Overdue without being
            // changed.
            var status = invoice.CurrentStatus(DateTime.Today);
            _allInvoices.Add(new InvoiceDisplayItem
            {
                Id = invoice.Id, CustomerDisplayName = CustomerName(invoice.CustomerId), IssueDateValue = invoice.IssueDate, DueDateValue = invoice.DueDate,
                TotalValue = invoice.Total, Total = CurrencyInfo.FormatAmount(invoice.Total, currency), Status = StatusName(status),
                IsHighlighted = status == InvoiceStatus.Overdue, CanContinue = status == InvoiceStatus.Draft,
                CanRecordPayment = InvoiceRules.CanRecordPayment(invoice), CanRefund = InvoiceRules.CanRefund(invoice)
            });
        }
        // Recurring rows are ordered by next date, soonest first, and bypass the search and paging
        // of the invoice table.
        RecurringInvoices.ReplaceAll(data.RecurringInvoices.OrderBy(r => r.NextDate).Select(r => new RecurringInvoiceDisplayItem
        {
            Id = r.Id, Header = r.Name, Date = DateFormatService.Format(r.NextDate), CustomerName = CustomerName(r.CustomerId),
            InvoiceNumber = r.LastInvoiceId ?? "—", IsPaused = r.IsPaused,
            Total = CurrencyInfo.FormatAmount(r.LineItems.Sum(l => l.Total) * (1 + r.TaxRate / 100m), currency)
        }));
        FilterInvoices();
    }

    /// <summary>
    /// Gives the English name the rows translate; only PartiallyPaid needs a space added.
    /// </summary>
    public static string StatusName(InvoiceStatus status) => status == InvoiceStatus.PartiallyPaid ? "Partially Paid" : status.ToString();

    private void FilterInvoices()
    {
        // Works on a copy so searching and sorting leave _allInvoices in load order.
        var results = _allInvoices.ToList();
        // Search covers id, customer, status and formatted total; the sort map ties each column
        // key to a raw value.
        results = SearchAndSort(results, SearchQuery, i => new[] { i.Id, i.CustomerDisplayName, i.Status, i.Total }, SortColumn, SortDirection, new Dictionary<string, Func<InvoiceDisplayItem, object?>>
            {
                ["Id"] = i => i.Id, ["Customer"] = i => i.CustomerDisplayName, ["Date"] = i => i.IssueDateValue,
                ["DueDate"] = i => i.DueDateValue, ["Total"] = i => i.TotalValue, ["Status"] = i => i.Status,
            }, i => i.Id);
        Invoices.ReplaceAll(Paginate(results, "invoice"));
    }

    /// <summary>
    /// Debounced so typing does not refilter on every key; the page resets to 1 so a shorter result
    /// is not viewed past its end.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterInvoices();
    });

    [RelayCommand]
    private void OpenAddModal() => App.InvoiceModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void OpenAddRecurringModal() => App.InvoiceModalsViewModel.OpenAddRecurringModal();

    [RelayCommand]
    private void OpenTemplates() => App.InvoiceTemplateDesignerViewModel.Open();

    [RelayCommand]
    private void ViewInvoice(InvoiceDisplayItem? item) => Do(item, App.InvoiceModalsViewModel.OpenView);

    [RelayCommand]
    private void ContinueInvoice(InvoiceDisplayItem? item) => Do(item, App.InvoiceModalsViewModel.OpenEditModal);

    [RelayCommand]
    private void DuplicateInvoice(InvoiceDisplayItem? item) => Do(item, App.InvoiceModalsViewModel.Duplicate);

    [RelayCommand]
    private void RecordPayment(InvoiceDisplayItem? item) => Do(item, App.InvoiceModalsViewModel.OpenPaymentModal);

    [RelayCommand]
    private void ViewHistory(InvoiceDisplayItem? item) => Do(item, App.InvoiceModalsViewModel.OpenHistoryModal);

    [RelayCommand]
    private async Task ResendInvoice(InvoiceDisplayItem? item)
    {
        // Shows the error text, or a sent notice when SendAsync returned null.
        if (item != null)
            Message = await App.InvoiceModalsViewModel.SendAsync(item.Id) ?? "Invoice {0} sent.".TranslateFormat(item.Id);
    }

    [RelayCommand]
    private async Task RefundInvoice(InvoiceDisplayItem? item)
    {
        if (item != null)
            await App.InvoiceModalsViewModel.RefundAsync(item.Id);
    }

    /// <summary>Deletes an invoice or, from the recurring table, a recurring invoice.</summary>
    [RelayCommand]
    private async Task DeleteInvoice(object? item)
    {
        if (item is InvoiceDisplayItem invoice)
            await App.InvoiceModalsViewModel.DeleteAsync(invoice.Id);
        else if (item is RecurringInvoiceDisplayItem recurring)
            await App.InvoiceModalsViewModel.DeleteRecurringAsync(recurring.Id);
    }

    [RelayCommand]
    private void ShowInvoicePreview(RecurringInvoiceDisplayItem? item)
    {
        if (item != null)
            App.InvoiceModalsViewModel.OpenRecurringPreview(item.Id);
    }

    [RelayCommand]
    private void TogglePause(RecurringInvoiceDisplayItem? item)
    {
        if (item != null)
            App.InvoiceModalsViewModel.TogglePause(item.Id);
    }

    /// <summary>
    /// Null rows are ignored; otherwise the action gets the row's id.
    /// </summary>
    private static void Do(InvoiceDisplayItem? item, Action<string> action)
    {
        if (item != null)
            action(item.Id);
    }
}
