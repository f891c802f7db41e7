/*
 * Backs the Quotes page's modals and quote actions. Each action looks its quote up by id in the
 * company data from the base class, edits or adds it, and records an undoable change. The change
 * then raises QuotesChanged, which the Quotes page handles by reloading. The filter state lives
 * here and is read by the page when it filters, so ApplyFilter and ClearFilters only need to raise
 * the same event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Quotes;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The quote modals of the Quotes page: the form, the drawn quote with Send, the filter; and the quote jobs:
/// accept, decline, convert to an invoice, delete. Every change is undoable and raises <see cref="QuotesChanged"/>.
/// </summary>
public partial class QuoteModalsViewModel : SalesDocumentModalsViewModel
{
    /// <summary>The statuses the filter offers; "All" filters nothing.</summary>
    public IReadOnlyList<string> FilterStatuses { get; } = ["All", .. Enum.GetNames<QuoteStatus>()];

    /// <summary>
    /// The filter's chosen status is compared as a string to each row's status, so "All" must match
    /// the first entry of FilterStatuses.
    /// </summary>
    [ObservableProperty] private bool _isFilterOpen;
    [ObservableProperty] private string _filterStatus = "All";
    [ObservableProperty] private Customer? _filterCustomer;
    [ObservableProperty] private IReadOnlyList<Customer> _filterCustomers = [];

    /// <summary>
    /// The live quote being edited, or null when the form adds a new quote; Save branches on it.
    /// </summary>
    private Quote? _editing;

    public event EventHandler? QuotesChanged;

    public void OpenAddModal()
    {
        if (Data is not { } data)
            return;
        // Clearing the edited quote makes the next Save create a quote instead of overwriting the
        // last one edited.
        _editing = null;
        FormTitle = "New Quote".Translate();
        // A new quote starts with no customer, no lines and zero tax, dated today and valid for 30
        // days.
        Form.Load(data, "Date".Translate(), "Valid until".Translate(), "", DateTime.Today, DateTime.Today.AddDays(30), [], 0, "");
        IsFormOpen = true;
    }

    public void OpenEditModal(string id)
    {
        if (Data is not { } data || data.Quotes.FirstOrDefault(q => q.Id == id) is not { } quote)
            return;
        // The stored quote itself is kept, not a copy, so Save passes it to Change, which records
        // its state before the edit.
        _editing = quote;
        FormTitle = "Edit Quote {0}".TranslateFormat(id);
        Form.Load(data, "Date".Translate(), "Valid until".Translate(), quote.CustomerId, quote.Date, quote.ExpiryDate, quote.LineItems, quote.TaxRate, quote.Notes);
        IsFormOpen = true;
    }

    /// <summary>Saves the quote; refused while a required value is missing.</summary>
    [RelayCommand]
    private void Save()
    {
        // A failed validation returns with the form still open, because IsFormOpen is only cleared
        // at the end.
        if (Data is not { } data || !Form.Validate())
            return;
        // The null-forgiving reads rely on Validate having passed; dates are cut to midnight and
        // notes trimmed before they are stored.
        void Fill(Quote quote) =>
            (quote.CustomerId, quote.Date, quote.ExpiryDate, quote.LineItems, quote.TaxRate, quote.Notes) =
            (Form.Customer!.Id, Form.Date!.Value.Date, Form.DueDate!.Value.Date, Form.ToLineItems(), Form.TaxRate, Form.Notes.Trim());
        if (_editing is { } editing)
            Change(editing, $"Edit quote {editing.Id}", Fill);
        else
        {
            // The id comes from the current data, so it reflects the quotes already present when
            // Save runs.
            var quote = new Quote { Id = new IdGenerator(data).NextQuoteId(), CreatedAt = DateTime.Now };
            Fill(quote);
            AddRecord(data.Quotes, quote, $"Add quote {quote.Id}", OnChanged);
        }
        IsFormOpen = false;
    }

    public override void OpenView(string id)
    {
        if (Data is not { } data || data.Quotes.FirstOrDefault(q => q.Id == id) is not { } quote)
            return;
        // CanSend is passed so the drawn quote offers Send only while the quote is still open.
        ShowImage(id, "Quote {0}".TranslateFormat(id), InvoiceRenderer.FromQuote(data, quote), InvoiceRules.TemplateFor(data, null), CanSend(quote));
    }

    /// <summary>
    /// Uses the status as of today rather than the stored Status, so any difference CurrentStatus
    /// makes for today decides whether a quote counts as open.
    /// </summary>
    public static bool CanSend(Quote quote) => quote.CurrentStatus(DateTime.Today) is QuoteStatus.Draft or QuoteStatus.Sent;

    public override async Task<string?> SendAsync(string id)
    {
        // A null result means either the quote was sent or there was nothing to send, so callers
        // show an error only for a non-null string.
        if (Data is not { } data || data.Quotes.FirstOrDefault(q => q.Id == id) is not { } quote || !CanSend(quote))
            return null;
        var error = await InvoiceModalsViewModel.SendDocumentAsync(data, quote.CustomerId, InvoiceRenderer.FromQuote(data, quote), InvoiceRules.TemplateFor(data, null),
            "Please find quote {0} attached, valid until {1}.".TranslateFormat(id, DateFormatService.Format(quote.ExpiryDate)));
        // The quote becomes Sent only after the send reports no error, and that change is undoable
        // like any other edit.
        if (error is null)
            Change(quote, $"Send quote {id}", q => q.Status = QuoteStatus.Sent);
        return error;
    }

    /// <summary>Marks an open quote accepted or declined.</summary>
    public void SetOutcome(string id, QuoteStatus status)
    {
        // Only a quote that is still open can be marked, the same test that enables Send.
        if (Data?.Quotes.FirstOrDefault(q => q.Id == id) is { } quote && CanSend(quote))
            Change(quote, $"Mark quote {id} {status}", q => q.Status = status);
    }

    /// <summary>Makes a draft invoice from an accepted quote and links the two; a quote converts once.</summary>
    public Invoice? ConvertToInvoice(string id)
    {
        // The property pattern requires both Accepted status and no earlier invoice, so a second
        // conversion returns null.
        if (Data is not { } data || data.Quotes.FirstOrDefault(q => q.Id == id) is not { Status: QuoteStatus.Accepted, ConvertedInvoiceId: null } quote)
            return null;
        // Line items are cloned so later edits to the invoice leave the quote's lines untouched;
        // the invoice is due 30 days from today.
        var invoice = new Invoice
        {
            Id = new IdGenerator(data).NextInvoiceId(), CustomerId = quote.CustomerId, IssueDate = DateTime.Today, DueDate = DateTime.Today.AddDays(30),
            LineItems = quote.LineItems.Select(l => l.Clone()).ToList(), TaxRate = quote.TaxRate, Notes = quote.Notes, QuoteId = quote.Id, CreatedAt = DateTime.Now
        };
        invoice.AddHistory("Created", $"From quote {quote.Id}");
        data.Invoices.Add(invoice);
        // The invoice is added and linked here, before RecordChange, whose two actions are only
        // the undo (remove and unlink) and the redo (restore and relink).
        quote.ConvertedInvoiceId = invoice.Id;
        // Undo and redo find the quote by its id: an undone edit puts a copy in its place.
        void Link(string? invoiceId) => data.Quotes.First(q => q.Id == id).ConvertedInvoiceId = invoiceId;
        RecordChange($"Convert quote {id} to invoice {invoice.Id}",
            () => { RecordLists.RemoveRecord(data.Invoices, invoice); Link(null); },
            () => { RecordLists.RestoreRecord(data.Invoices, invoice); Link(invoice.Id); }, OnChanged);
        return invoice;
    }

    public async Task DeleteAsync(string id)
    {
        if (Data is { } data && data.Quotes.FirstOrDefault(q => q.Id == id) is { } quote)
            await DeleteRecordAsync(data.Quotes, quote, "Delete Quote".Translate(), "Are you sure you want to delete quote {0}?".TranslateFormat(id), $"Delete quote {id}", OnChanged);
    }

    public void OpenFilter()
    {
        // The customer list is refreshed on each opening so customers added since last time can be
        // chosen.
        FilterCustomers = Data?.Customers ?? [];
        IsFilterOpen = true;
    }

    [RelayCommand]
    private void ApplyFilter()
    {
        // Closing the modal and raising QuotesChanged makes the page refilter with the values now
        // set.
        IsFilterOpen = false;
        OnChanged();
    }

    [RelayCommand]
    public void ClearFilters()
    {
        (FilterStatus, FilterCustomer, IsFilterOpen) = ("All", null, false);
        OnChanged();
    }

    /// <summary>
    /// Passes Clone as the snapshot taker, so the base class can keep the quote's earlier state for
    /// undo.
    /// </summary>
    private void Change(Quote quote, string description, Action<Quote> change) =>
        ChangeRecord(Data!.Quotes, quote, q => q.Clone(), description, change, OnChanged);

    /// <summary>
    /// Every quote change ends here, and the page reloads all its rows when this event fires.
    /// </summary>
    private void OnChanged() => QuotesChanged?.Invoke(this, EventArgs.Empty);
}
