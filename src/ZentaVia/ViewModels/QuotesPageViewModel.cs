/*
 * Holds the Quotes page: it turns the company's quotes into table rows, counts them for the stat
 * cards, and narrows them by tab, modal filter and search. It then sorts and pages the result.
 * LoadQuotes rebuilds every row from the data and runs FilterQuotes. Tab, search, sort and page
 * changes rerun only FilterQuotes over the rows already built. Every quote action is passed by id
 * to the shared QuoteModalsViewModel, whose QuotesChanged event triggers the reload.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Converters;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Quotes;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Quotes table.</summary>
public class QuoteDisplayItem
{
    public string Id { get; init; } = "";
    public string CustomerName { get; init; } = "";
    public DateTime Date { get; init; }
    public DateTime ExpiryDate { get; init; }
    public decimal Total { get; init; }
    public string DateFormatted => DateFormatService.Format(Date);
    public string ExpiryDateFormatted => DateFormatService.Format(ExpiryDate);
    public string TotalFormatted { get; init; } = "";
    /// <summary>
    /// The status name as of the day the row was built, compared by string to QuoteStatus names in
    /// CanConvert and the page's filters.
    /// </summary>
    public string Status { get; init; } = "";
    public IBrush? StatusBackground => StatusConverters.Background(Status);
    public IBrush? StatusForeground => StatusConverters.Foreground(Status);

    /// <summary>An open quote that expires within a week.</summary>
    public bool IsHighlighted { get; init; }

    public bool CanEdit { get; init; }
    public bool CanSend { get; init; }
    public string SendTooltip { get; init; } = "";
    /// <summary>
    /// Accept and Decline share Send's test, matching the open-quote check in
    /// QuoteModalsViewModel.SetOutcome.
    /// </summary>
    public bool CanAccept => CanSend;
    public bool CanDecline => CanSend;
    /// <summary>
    /// Converting is offered only for an accepted quote with no linked invoice, the same rule
    /// ConvertToInvoice checks.
    /// </summary>
    public bool CanConvert => Status == nameof(QuoteStatus.Accepted) && !HasInvoice;
    public string? ConvertedInvoiceId { get; init; }
    public bool HasInvoice => ConvertedInvoiceId != null;
}

/// <summary>
/// The Quotes page: status tabs (All, Draft, Sent), stat cards, search, filter, sort, paging and column choice.
/// The quote modals and jobs are <see cref="QuoteModalsViewModel"/>'s.
/// </summary>
public partial class QuotesPageViewModel : SortablePageViewModelBase
{
    public QuotesTableColumnWidths ColumnWidths => App.QuotesColumnWidths;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterQuotes();

    /// <summary>
    /// Every column defaults to shown; each Show field below reads its saved value through this
    /// object under the "Quotes" key.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Quotes", new Dictionary<string, bool>
    {
        ["QuoteNumber"] = true, ["Date"] = true, ["Customer"] = true, ["ValidUntil"] = true, ["Total"] = true, ["Status"] = true,
    });

    [ObservableProperty] private bool _showQuoteNumberColumn = ColumnDefaults.Load("QuoteNumber");
    [ObservableProperty] private bool _showDateColumn = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _showCustomerColumn = ColumnDefaults.Load("Customer");
    [ObservableProperty] private bool _showValidUntilColumn = ColumnDefaults.Load("ValidUntil");
    [ObservableProperty] private bool _showTotalColumn = ColumnDefaults.Load("Total");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private string? _searchQuery;
    [ObservableProperty] private int _selectedTabIndex;
    [ObservableProperty] private int _openQuotesCount;
    [ObservableProperty] private int _acceptedCount;
    [ObservableProperty] private int _declinedCount;
    [ObservableProperty] private int _expiringSoonCount;
    [ObservableProperty] private int _filterCount;

    public BatchObservableCollection<QuoteDisplayItem> PagedQuotes { get; } = new();

    public bool CanSendEmails => EmailService.IsConfigured;

    /// <summary>
    /// One modal view model shared through App, so the filter the modal sets is the one
    /// FilterQuotes reads.
    /// </summary>
    private static QuoteModalsViewModel Modals => App.QuoteModalsViewModel;

    /// <summary>
    /// Every quote built as a row, before any tab, filter, search or paging; FilterQuotes derives
    /// the visible rows from it.
    /// </summary>
    private readonly List<QuoteDisplayItem> _allQuotes = [];

    public QuotesPageViewModel()
    {
        LoadQuotes();
        // Passes LoadQuotes with a test that accepts only "Quotes", so other names do not rebuild
        // this page.
        EnableDeferredUndoRefresh(p => p == "Quotes", LoadQuotes);
        Modals.QuotesChanged += OnQuotesChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // The shared modals object keeps a reference to this handler, so it is removed here to
        // stop changes reloading a page that is gone.
        Modals.QuotesChanged -= OnQuotesChanged;
    }

    private void OnQuotesChanged(object? sender, EventArgs e) => LoadQuotes();

    private void LoadQuotes()
    {
        // The list is cleared before the data check, so repeated loads never duplicate rows.
        _allQuotes.Clear();
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        var today = DateTime.Today;
        foreach (var quote in data.Quotes)
        {
            // Open means Draft or Sent as of today; it drives Send, Edit, the highlight and the
            // open count.
            var open = QuoteModalsViewModel.CanSend(quote);
            // A customer id with no matching customer shows as an empty name. Example: a Sent
            // quote expiring in 5 days is highlighted, while one expiring in 8 is not.
            _allQuotes.Add(new QuoteDisplayItem
            {
                Id = quote.Id, CustomerName = data.Customers.FirstOrDefault(c => c.Id == quote.CustomerId)?.Name ?? "", Date = quote.Date,
                ExpiryDate = quote.ExpiryDate, Total = quote.Total, TotalFormatted = CurrencyInfo.FormatAmount(quote.Total, data.Settings.Localization.Currency),
                Status = quote.CurrentStatus(today).ToString(), IsHighlighted = open && quote.ExpiryDate.Date <= today.AddDays(7),
                CanEdit = open && quote.ConvertedInvoiceId == null, CanSend = open, ConvertedInvoiceId = quote.ConvertedInvoiceId,
                SendTooltip = CanSendEmails ? "Send Quote" : "Set up e-mail to send quotes"
            });
        }
        // The stat cards count all quotes, regardless of tab, filter or search.
        OpenQuotesCount = _allQuotes.Count(q => q.CanSend);
        AcceptedCount = _allQuotes.Count(q => q.Status == nameof(QuoteStatus.Accepted));
        DeclinedCount = _allQuotes.Count(q => q.Status == nameof(QuoteStatus.Declined));
        ExpiringSoonCount = _allQuotes.Count(q => q.IsHighlighted);
        FilterQuotes();
    }

    private void FilterQuotes()
    {
        // Tab 0 and any other index mean every status; 1 shows only Draft and 2 only Sent.
        var tab = SelectedTabIndex switch { 1 => nameof(QuoteStatus.Draft), 2 => nameof(QuoteStatus.Sent), _ => null };
        // The tab and the modal's status filter apply together, so the Draft tab with the filter
        // set to Sent shows nothing.
        var results = _allQuotes.Where(q => (tab is null || q.Status == tab)
            && (Modals.FilterStatus == "All" || q.Status == Modals.FilterStatus)
            && (Modals.FilterCustomer is null || q.CustomerName == Modals.FilterCustomer.Name)).ToList();
        // Counts the active modal filters for the badge; for example, status Declined plus a
        // chosen customer gives 2.
        FilterCount = (Modals.FilterStatus == "All" ? 0 : 1) + (Modals.FilterCustomer is null ? 0 : 1);
        // Search looks in the number, customer name, status and formatted total; the dictionary
        // maps each sortable column name to the value it sorts by.
        results = SearchAndSort(results, SearchQuery, q => new[] { q.Id, q.CustomerName, q.Status, q.TotalFormatted }, SortColumn, SortDirection, new Dictionary<string, Func<QuoteDisplayItem, object?>>
            {
                ["QuoteNumber"] = q => q.Id, ["Date"] = q => q.Date, ["Customer"] = q => q.CustomerName,
                ["ValidUntil"] = q => q.ExpiryDate, ["Total"] = q => q.Total, ["Status"] = q => q.Status,
            }, q => q.Id);
        // Replaces the visible rows in one batch with the current page of the result.
        PagedQuotes.ReplaceAll(Paginate(results, "quote"));
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        // Going back to the first page keeps the view from sitting on a page past the end of a
        // shorter list.
        CurrentPage = 1;
        FilterQuotes();
    }

    /// <summary>
    /// Typing is debounced, so filtering runs once the search text settles instead of on each key.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterQuotes();
    });

    [RelayCommand]
    private void OpenAddModal() => Modals.OpenAddModal();

    [RelayCommand]
    private void OpenTemplates() => App.InvoiceTemplateDesignerViewModel.Open();

    [RelayCommand]
    private void OpenFilterModal() => Modals.OpenFilter();

    [RelayCommand]
    private void ClearFilters() => Modals.ClearFilters();

    [RelayCommand]
    private void ViewQuote(QuoteDisplayItem? item) => Do(item, Modals.OpenView);

    [RelayCommand]
    private void EditQuote(QuoteDisplayItem? item) => Do(item, Modals.OpenEditModal);

    [RelayCommand]
    private async Task SendQuote(QuoteDisplayItem? item)
    {
        // Only a non-null error is shown; a null result means the quote was sent or was not open.
        if (item != null && await Modals.SendAsync(item.Id) is { } error)
            await App.ConfirmModalViewModel.ShowAsync("Quote not sent".Translate(), error, "OK".Translate());
    }

    [RelayCommand]
    private void MarkAsAccepted(QuoteDisplayItem? item) => Do(item, id => Modals.SetOutcome(id, QuoteStatus.Accepted));

    [RelayCommand]
    private void MarkAsDeclined(QuoteDisplayItem? item) => Do(item, id => Modals.SetOutcome(id, QuoteStatus.Declined));

    [RelayCommand]
    private void ConvertToInvoice(QuoteDisplayItem? item) => Do(item, id => Modals.ConvertToInvoice(id));

    /// <summary>Opens the invoice a quote was converted to.</summary>
    [RelayCommand]
    private void ViewInvoice(string? invoiceId)
    {
        if (invoiceId != null)
            App.InvoiceModalsViewModel.OpenView(invoiceId);
    }

    [RelayCommand]
    private async Task DeleteQuote(QuoteDisplayItem? item)
    {
        if (item != null)
            await Modals.DeleteAsync(item.Id);
    }

    /// <summary>
    /// Shared guard for row commands: a null row does nothing, otherwise the action gets the row's
    /// quote id.
    /// </summary>
    private static void Do(QuoteDisplayItem? item, Action<string> action)
    {
        if (item != null)
            action(item.Id);
    }
}
