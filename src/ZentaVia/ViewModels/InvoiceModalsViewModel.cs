/*
 * Backs the invoice dialogs: a form that saves either a draft invoice or a recurring invoice, a
 * rendered view, a preview of a recurring invoice's next invoice, e-mail sending, payment entry,
 * history, refund, duplicate, delete and pause. Each public entry point looks its record up by id
 * in the open company's data and returns quietly when no company is open or the id is not found.
 * Invoice edits go through Change, which clones the invoice for undo, while adds and deletes use
 * the base class's record helpers. All of them hand OnChanged to the base class, which is how
 * InvoicesChanged reaches listeners such as the Invoices page.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Enums;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One line of an invoice's history.</summary>
public record InvoiceHistoryItem(DateTime Date, string Action, string Details)
{
    /// <summary>
    /// Formats with the current culture's short month name, the day, the year and a 24-hour time.
    /// </summary>
    public string DateText => Date.ToString("MMM d, yyyy HH:mm");
}

/// <summary>
/// The invoice modals shared by the Invoices and Quotes pages: the draft form (also for recurring invoices), the
/// rendered view, e-mail sending, payments, refund, history, duplicate and delete. Every change is undoable and
/// raises <see cref="InvoicesChanged"/>.
/// </summary>
public partial class InvoiceModalsViewModel : SalesDocumentModalsViewModel
{
    /// <summary>
    /// Every RecurrenceFrequency value in declaration order, offered as the choices for Frequency
    /// on the recurring form.
    /// </summary>
    public IReadOnlyList<RecurrenceFrequency> Frequencies { get; } = Enum.GetValues<RecurrenceFrequency>();

    /// <summary>
    /// True while the form saves a recurring invoice instead of a draft; SaveForm branches on it,
    /// so each Open method sets it before showing the form.
    /// </summary>
    [ObservableProperty] private bool _isRecurringForm;
    [ObservableProperty] private string _recurringName = "";
    /// <summary>
    /// Reset to Monthly each time the recurring form opens.
    /// </summary>
    [ObservableProperty] private RecurrenceFrequency _frequency = RecurrenceFrequency.Monthly;

    [ObservableProperty] private bool _isPaymentOpen;
    [ObservableProperty] private string _paymentTitle = "";
    [ObservableProperty] private string _balanceText = "";
    /// <summary>
    /// Starts as the full balance when the payment modal opens; InvoiceRules.PaymentError judges it
    /// on save.
    /// </summary>
    [ObservableProperty] private decimal _paymentAmount;
    [ObservableProperty] private DateTime? _paymentDate;
    [ObservableProperty] private string _paymentMethod = "";
    [ObservableProperty] private string? _paymentError;

    [ObservableProperty] private bool _isHistoryOpen;
    [ObservableProperty] private string _historyTitle = "";
    [ObservableProperty] private IReadOnlyList<InvoiceHistoryItem> _historyItems = [];

    /// <summary>
    /// The draft being edited, or null when the form adds a new invoice or a recurring invoice;
    /// SaveForm picks edit or add from it.
    /// </summary>
    private Invoice? _editing;
    /// <summary>
    /// Id of the invoice the open payment modal belongs to; SavePayment looks the invoice up again
    /// by it, so an invoice deleted meanwhile makes the save do nothing.
    /// </summary>
    private string? _paymentId;

    public event EventHandler? InvoicesChanged;

    public void OpenAddModal()
    {
        if (Data is not { } data)
            return;
        // Clearing _editing makes SaveForm create a new invoice instead of changing the last one
        // edited.
        _editing = null;
        (IsRecurringForm, FormTitle) = (false, "New Invoice".Translate());
        // Starts blank: no customer, today as issue date, due 30 days later, no line items and
        // zero tax.
        Form.Load(data, "Issue date".Translate(), "Due date".Translate(), "", DateTime.Today, DateTime.Today.AddDays(30), [], 0, "");
        IsFormOpen = true;
    }

    /// <summary>Opens a draft to continue it.</summary>
    public void OpenEditModal(string id)
    {
        if (Data is not { } data || data.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        // Kept so SaveForm changes this same object, which Change clones for undo.
        _editing = invoice;
        (IsRecurringForm, FormTitle) = (false, "Edit Invoice {0}".TranslateFormat(id));
        Form.Load(data, "Issue date".Translate(), "Due date".Translate(), invoice.CustomerId, invoice.IssueDate, invoice.DueDate, invoice.LineItems, invoice.TaxRate, invoice.Notes);
        IsFormOpen = true;
    }

    public void OpenAddRecurringModal()
    {
        if (Data is not { } data)
            return;
        _editing = null;
        (IsRecurringForm, FormTitle, RecurringName, Frequency) = (true, "New Recurring Invoice".Translate(), "", RecurrenceFrequency.Monthly);
        // The two form dates become the first invoice's date and, through their difference, the
        // payment terms.
        Form.Load(data, "First invoice".Translate(), "First due date".Translate(), "", DateTime.Today, DateTime.Today.AddDays(30), [], 0, "");
        IsFormOpen = true;
    }

    /// <summary>Saves the form as a draft (or a recurring invoice); refused while a required value is missing.</summary>
    [RelayCommand]
    private void Save() => SaveForm();

    private Invoice? SaveForm()
    {
        // Validate must pass before the dates and customer are read with null-forgiving operators
        // below.
        if (Data is not { } data || !Form.Validate())
            return null;
        // Time parts are dropped so the day difference below counts whole days.
        var (date, due) = (Form.Date!.Value.Date, Form.DueDate!.Value.Date);
        if (IsRecurringForm)
        {
            // PaymentTermsDays is the gap between the two form dates: issued today and due 30 days
            // later gives 30.
            var recurring = new RecurringInvoice
            {
                Id = new IdGenerator(data).NextRecurringInvoiceId(), Name = RecurringName.Trim(), CustomerId = Form.Customer!.Id,
                LineItems = Form.ToLineItems(), TaxRate = Form.TaxRate, Frequency = Frequency, NextDate = date, PaymentTermsDays = (due - date).Days
            };
            // A blank name falls back to the customer's name.
            if (recurring.Name.Length == 0)
                recurring.Name = Form.Customer.Name;
            data.RecurringInvoices.Add(recurring);
            // Run with today's date right after the add, so InvoiceRules can act at once on a
            // recurring invoice whose first date is already reached.
            InvoiceRules.GenerateDue(data, DateTime.Today);
            // The undo entry covers only the recurring invoice itself: undo removes it from the
            // list and redo puts it back.
            RecordChange($"Add recurring invoice '{recurring.Name}'", () => RecordLists.RemoveRecord(data.RecurringInvoices, recurring),
                () => RecordLists.RestoreRecord(data.RecurringInvoices, recurring), OnChanged);
            IsFormOpen = false;
            // Null here because no Invoice was saved in the recurring branch.
            return null;
        }
        // Writes all six form values in one tuple assignment; notes are trimmed and line items are
        // built fresh from the form.
        void Fill(Invoice invoice) =>
            (invoice.CustomerId, invoice.IssueDate, invoice.DueDate, invoice.LineItems, invoice.TaxRate, invoice.Notes) =
            (Form.Customer!.Id, date, due, Form.ToLineItems(), Form.TaxRate, Form.Notes.Trim());
        Invoice saved;
        if (_editing is { } editing)
        {
            saved = editing;
            // The edit and its Edited history line both happen inside Change, so undo restores the
            // invoice as it was before either.
            Change(editing, $"Edit invoice {editing.Id}", invoice =>
            {
                Fill(invoice);
                invoice.AddHistory("Edited");
            });
        }
        else
        {
            // The id is taken before the invoice is added, so the generator sees only the existing
            // records.
            saved = new Invoice { Id = new IdGenerator(data).NextInvoiceId(), CreatedAt = DateTime.Now };
            Fill(saved);
            saved.AddHistory("Created");
            // Add records the undo step and raises InvoicesChanged.
            Add(saved);
        }
        IsFormOpen = false;
        return saved;
    }

    /// <summary>Adds an invoice made elsewhere (a quote's conversion), undoably.</summary>
    public void Add(Invoice invoice)
    {
        if (Data is { } data)
            AddRecord(data.Invoices, invoice, $"Add invoice {invoice.Id}", OnChanged);
    }

    /// <summary>Shows the invoice drawn with its template.</summary>
    public override void OpenView(string id)
    {
        if (Data is not { } data || data.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        // The last argument is false for Paid and Refunded invoices and true for every other
        // status.
        ShowImage(id, "Invoice {0}".TranslateFormat(id), InvoiceRenderer.FromInvoice(data, invoice), InvoiceRules.TemplateFor(data, invoice),
            invoice.Status is not (InvoiceStatus.Paid or InvoiceStatus.Refunded));
    }

    /// <summary>Shows the next invoice a recurring invoice will make.</summary>
    public void OpenRecurringPreview(string id)
    {
        if (Data is not { } data || data.RecurringInvoices.FirstOrDefault(r => r.Id == id) is not { } recurring)
            return;
        // Built with the next free invoice id and the recurring invoice's NextDate, but never
        // added to the data, so previewing changes nothing.
        var next = InvoiceRules.FromRecurring(recurring, new IdGenerator(data).NextInvoiceId(), recurring.NextDate);
        // ShowImage gets no id and a false flag, and the template is chosen without an invoice.
        ShowImage(null, "Next invoice of {0} on {1}".TranslateFormat(recurring.Name, DateFormatService.Format(recurring.NextDate)),
            InvoiceRenderer.FromInvoice(data, next), InvoiceRules.TemplateFor(data, null), false);
    }

    public override async Task<string?> SendAsync(string id)
    {
        if (Data is not { } data || data.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return null;
        // The body quotes the remaining balance in the company's currency and the due date.
        var error = await SendDocumentAsync(data, invoice.CustomerId, InvoiceRenderer.FromInvoice(data, invoice), InvoiceRules.TemplateFor(data, invoice),
            "Please find invoice {0} for {1} attached, due {2}.".TranslateFormat(invoice.Id, CurrencyInfo.FormatAmount(invoice.Balance, data.Settings.Localization.Currency), DateFormatService.Format(invoice.DueDate)));
        // Only a successful send marks the invoice sent, through Change so it can be undone;
        // SendDocumentAsync had already found this customer with an address, which First relies
        // on.
        if (error is null)
            Change(invoice, $"Send invoice {invoice.Id}", i => InvoiceRules.MarkSent(i, data.Customers.First(c => c.Id == i.CustomerId).Email));
        return error;
    }

    /// <summary>E-mails a document drawn as a PDF to its customer; the error message, or null once sent.</summary>
    public static async Task<string?> SendDocumentAsync(CompanyData data, string customerId, InvoiceRenderer.Document document, InvoiceTemplate template, string body)
    {
        // Checks run in order, first that e-mail is configured, then that the customer has a
        // non-blank address; each failure returns its message without sending.
        if (!EmailService.IsConfigured)
            return "E-mail is not set up.".Translate();
        var customer = data.Customers.FirstOrDefault(c => c.Id == customerId);
        if (string.IsNullOrWhiteSpace(customer?.Email))
            return "The customer has no e-mail address.".Translate();
        try
        {
            var company = data.Settings.Company;
            // A blank company e-mail is replaced by a fixed sender address; the PDF is rendered
            // here and attached under the document number plus .pdf.
            await EmailService.SendAsync(string.IsNullOrWhiteSpace(company.Email) ? "invoices@zentavia.local" : company.Email, customer.Email,
                "{0} {1} from {2}".TranslateFormat(document.Kind, document.Number, company.Name), body, $"{document.Number}.pdf",
                InvoiceRenderer.RenderPdf(data, document, template));
            return null;
        }
        catch (Exception ex)
        {
            // Any exception is logged and turned into a message carrying its text, so callers get
            // a string instead of a throw.
            App.ErrorLogger.LogError(ex, ErrorCategory.Network, "Invoice.Send");
            return "It could not be sent: {0}".TranslateFormat(ex.Message);
        }
    }

    public void OpenPaymentModal(string id)
    {
        if (Data?.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        _paymentId = id;
        PaymentTitle = "Record Payment for {0}".TranslateFormat(id);
        // The balance is shown in the current currency code; the amount starts at the full
        // balance, the date at today and the method empty, with any old error cleared.
        BalanceText = "Balance owed: {0}".TranslateFormat(CurrencyInfo.FormatAmount(invoice.Balance, CurrencyService.CurrentCurrencyCode));
        (PaymentAmount, PaymentDate, PaymentMethod, PaymentError) = (invoice.Balance, DateTime.Today, "", null);
        IsPaymentOpen = true;
    }

    [RelayCommand]
    private void ClosePayment() => IsPaymentOpen = false;

    /// <summary>Records the payment; refused above the balance owed or at zero.</summary>
    [RelayCommand]
    private void SavePayment()
    {
        if (Data?.Invoices.FirstOrDefault(i => i.Id == _paymentId) is not { } invoice)
            return;
        // A non-null error keeps the modal open showing the message; the amount is checked against
        // the invoice as it is now.
        PaymentError = InvoiceRules.PaymentError(invoice, PaymentAmount)?.Translate();
        if (PaymentError != null)
            return;
        // A cleared date falls back to today, and the method is trimmed.
        Change(invoice, $"Record payment on {invoice.Id}", i => InvoiceRules.RecordPayment(i, PaymentAmount, PaymentDate ?? DateTime.Today, PaymentMethod.Trim()));
        IsPaymentOpen = false;
    }

    public void OpenHistoryModal(string id)
    {
        if (Data?.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        HistoryTitle = "History of {0}".TranslateFormat(id);
        // Newest entries first; actions are translated, details are shown as stored.
        HistoryItems = invoice.History.OrderByDescending(h => h.Date).Select(h => new InvoiceHistoryItem(h.Date, h.Action.Translate(), h.Details)).ToList();
        IsHistoryOpen = true;
    }

    [RelayCommand]
    private void CloseHistory() => IsHistoryOpen = false;

    public async Task RefundAsync(string id)
    {
        // An invoice that InvoiceRules.CanRefund rejects returns before any question is asked.
        if (Data?.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice || !InvoiceRules.CanRefund(invoice))
            return;
        // The prompt shows AmountPaid; only a confirmation applies InvoiceRules.Refund, through
        // Change so it can be undone.
        if (await App.ConfirmModalViewModel.ShowAsync("Refund Invoice".Translate(), "Refund the {0} paid on {1}?".TranslateFormat(
                CurrencyInfo.FormatAmount(invoice.AmountPaid, CurrencyService.CurrentCurrencyCode), id), "Refund".Translate()))
            Change(invoice, $"Refund invoice {id}", InvoiceRules.Refund);
    }

    public void Duplicate(string id)
    {
        if (Data is not { } data || data.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        // The copy gets a new id and today's date and goes through Add, so it is undoable like any
        // new invoice.
        Add(InvoiceRules.Duplicate(invoice, new IdGenerator(data).NextInvoiceId(), DateTime.Today));
    }

    public async Task DeleteAsync(string id)
    {
        if (Data is not { } data || data.Invoices.FirstOrDefault(i => i.Id == id) is not { } invoice)
            return;
        await DeleteRecordAsync(data.Invoices, invoice, "Delete Invoice".Translate(), "Are you sure you want to delete invoice {0}?".TranslateFormat(id), $"Delete invoice {id}", OnChanged);
    }

    public void TogglePause(string id)
    {
        if (Data?.RecurringInvoices.FirstOrDefault(r => r.Id == id) is not { } recurring)
            return;
        // The flag flips before recording, and undo and redo each flip it again; since they
        // alternate, the same lambda serves both, e.g. paused, undo resumes, redo pauses.
        recurring.IsPaused = !recurring.IsPaused;
        // The description is chosen from the new state, so pausing records Pause.
        RecordChange($"{(recurring.IsPaused ? "Pause" : "Resume")} recurring invoice '{recurring.Name}'",
            () => recurring.IsPaused = !recurring.IsPaused, () => recurring.IsPaused = !recurring.IsPaused, OnChanged);
    }

    public async Task DeleteRecurringAsync(string id)
    {
        if (Data is not { } data || data.RecurringInvoices.FirstOrDefault(r => r.Id == id) is not { } recurring)
            return;
        await DeleteRecordAsync(data.RecurringInvoices, recurring, "Delete Recurring Invoice".Translate(),
            "Stop and delete the recurring invoice '{0}'? Invoices it made stay.".TranslateFormat(recurring.Name), $"Delete recurring invoice '{recurring.Name}'", OnChanged);
    }

    /// <summary>Applies a change to an invoice, recording the before and after copies for undo and redo.</summary>
    private void Change(Invoice invoice, string description, Action<Invoice> change) =>
        ChangeRecord(Data!.Invoices, invoice, i => i.Clone(), description, change, OnChanged);

    /// <summary>
    /// InvoicesPageViewModel subscribes to this event and reloads its tables.
    /// </summary>
    private void OnChanged() => InvoicesChanged?.Invoke(this, EventArgs.Empty);
}
