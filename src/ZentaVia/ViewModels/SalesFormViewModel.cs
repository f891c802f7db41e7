/*
 * Edits the customer, two dates, line items, tax rate and notes of a sales document and works out
 * its total and the messages under the fields. Load fills SalesFormViewModel from the company data
 * and saved lines. Each LineItemViewModel calls its form's Refresh whenever quantity, price or
 * description changes, which raises the total and every message again. Messages stay null until
 * Validate sets ShowValidation, and Load clears it for the next document.
 * SalesDocumentModalsViewModel holds one such form for the invoice and quote modals, with the
 * preview image and Send, and leaves OpenView and SendAsync to its subclasses.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>One editable line of an invoice or quote; picking a product fills its description and price.</summary>
public partial class LineItemViewModel(SalesFormViewModel form) : ObservableObject
{
    [ObservableProperty] private Product? _product;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))] private decimal _quantity = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))] private decimal _unitPrice;
    [ObservableProperty] private string _description = "";

    public string? ProductId { get; set; }

    /// <summary>
    /// Formatted in the current currency code, like the form's total.
    /// </summary>
    public string TotalText => CurrencyInfo.FormatAmount(Quantity * UnitPrice, CurrencyService.CurrentCurrencyCode);

    /// <summary>
    /// Clearing the product keeps the line's Id, description and price as they were; picking one
    /// overwrites all three.
    /// </summary>
    partial void OnProductChanged(Product? value)
    {
        if (value is null)
            return;
        (ProductId, Description, UnitPrice) = (value.Id, value.Name, value.UnitPrice);
    }

    partial void OnQuantityChanged(decimal value) => form.Refresh();

    partial void OnUnitPriceChanged(decimal value) => form.Refresh();

    partial void OnDescriptionChanged(string value) => form.Refresh();

    /// <summary>
    /// The description is trimmed here; quantity and price go out as entered.
    /// </summary>
    public LineItem ToLineItem() => new() { ProductId = ProductId, Description = Description.Trim(), Quantity = Quantity, UnitPrice = UnitPrice };
}

/// <summary>
/// The form of an invoice, recurring invoice or quote: customer, two dates, lines, tax and notes, with the
/// messages shown under the fields when a required value is missing.
/// </summary>
public partial class SalesFormViewModel : ObservableObject
{
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CustomerError))] private Customer? _customer;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateError))] private DateTime? _date;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DateError))] private DateTime? _dueDate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))] private decimal _taxRate;
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private bool _showValidation;
    [ObservableProperty] private string _dateLabel = "";
    [ObservableProperty] private string _dueDateLabel = "";

    public IReadOnlyList<Customer> Customers { get; private set; } = [];
    public IReadOnlyList<Product> Products { get; private set; } = [];
    public ObservableCollection<LineItemViewModel> Lines { get; } = [];

    public string? CustomerError => ShowValidation && Customer is null ? "Choose a customer.".Translate() : null;

    /// <summary>
    /// A missing date is reported before the order check, and equal dates pass; the labels from
    /// Load name the two fields in the message.
    /// </summary>
    public string? DateError => !ShowValidation ? null
        : Date is null || DueDate is null ? "Enter both dates.".Translate()
        : DueDate < Date ? "{0} cannot be before {1}.".TranslateFormat(DueDateLabel, DateLabel) : null;

    /// <summary>
    /// A zero price passes but a negative one fails; a blank or space-only description, or a
    /// quantity of zero or below, on any line fails the whole list.
    /// </summary>
    public string? LinesError => ShowValidation && (Lines.Count == 0 || Lines.Any(l => l.Description.Trim().Length == 0 || l.Quantity <= 0 || l.UnitPrice < 0))
        ? "Each line needs a description, a quantity above zero and a price.".Translate() : null;

    public string TotalText
    {
        get
        {
            var subtotal = Lines.Sum(l => l.Quantity * l.UnitPrice);
            // Tax is rounded to two decimals before it is added: a subtotal of 99.99 at 8.25 gives
            // 8.249175, rounded to 8.25, so 108.24. Math.Round with no mode rounds halves to even.
            return "Total: {0}".TranslateFormat(CurrencyInfo.FormatAmount(subtotal + Math.Round(subtotal * TaxRate / 100m, 2), CurrencyService.CurrentCurrencyCode));
        }
    }

    partial void OnShowValidationChanged(bool value) => Refresh();

    public void Load(CompanyData data, string dateLabel, string dueDateLabel, string customerId, DateTime date, DateTime dueDate,
        IEnumerable<LineItem> lines, decimal taxRate, string notes)
    {
        // Inactive customers are left out, except the document's own, so an existing document
        // keeps its customer in the list.
        Customers = data.Customers.Where(c => c.Status == "Active" || c.Id == customerId).ToList();
        Products = data.Products.ToList();
        OnPropertyChanged(nameof(Customers));
        OnPropertyChanged(nameof(Products));
        (DateLabel, DueDateLabel, ShowValidation) = (dateLabel, dueDateLabel, false);
        (Customer, Date, DueDate, TaxRate, Notes) = (Customers.FirstOrDefault(c => c.Id == customerId), date, dueDate, taxRate, notes);
        Lines.Clear();
        foreach (var line in lines)
            Lines.Add(new LineItemViewModel(this) { Product = Products.FirstOrDefault(p => p.Id == line.ProductId), ProductId = line.ProductId, Description = line.Description, Quantity = line.Quantity, UnitPrice = line.UnitPrice });
        // A form always starts with at least one line, and RemoveLine never removes the last.
        if (Lines.Count == 0)
            AddLine();
        Refresh();
    }

    /// <summary>Shows the messages of missing values; true when nothing is missing.</summary>
    public bool Validate()
    {
        // Setting ShowValidation runs Refresh, so the messages show before the result is read.
        ShowValidation = true;
        return CustomerError is null && DateError is null && LinesError is null;
    }

    public List<LineItem> ToLineItems() => Lines.Select(l => l.ToLineItem()).ToList();

    public void Refresh()
    {
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(LinesError));
        OnPropertyChanged(nameof(CustomerError));
        OnPropertyChanged(nameof(DateError));
    }

    [RelayCommand]
    private void AddLine()
    {
        Lines.Add(new LineItemViewModel(this));
        Refresh();
    }

    [RelayCommand]
    private void RemoveLine(LineItemViewModel? line)
    {
        if (line != null && Lines.Count > 1)
            Lines.Remove(line);
        Refresh();
    }
}

/// <summary>What the invoice and quote modals share: the form, and the document drawn with its template, with Send.</summary>
public abstract partial class SalesDocumentModalsViewModel : ViewModelBase
{
    public SalesFormViewModel Form { get; } = new();

    [ObservableProperty] private bool _isFormOpen;
    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private bool _isViewOpen;
    [ObservableProperty] private string _viewTitle = "";
    [ObservableProperty] private Bitmap? _viewImage;
    [ObservableProperty] private bool _canSendViewed;
    [ObservableProperty] private string? _viewMessage;

    /// <summary>
    /// The document Send acts on; null when the shown image was given no Id, and then SendViewed
    /// does nothing.
    /// </summary>
    private string? _viewedId;

    /// <summary>Sending needs an e-mail server or pickup folder.</summary>
    public bool CanSendEmails => EmailService.IsConfigured;

    protected static CompanyData? Data => App.CompanyManager.CompanyData;

    public abstract void OpenView(string id);

    /// <summary>E-mails the document as a PDF and marks it sent; the error message, or null.</summary>
    public abstract Task<string?> SendAsync(string id);

    /// <summary>Shows a document drawn with a template; <paramref name="id"/> is what Send sends, or null.</summary>
    protected void ShowImage(string? id, string title, InvoiceRenderer.Document document, InvoiceTemplate template, bool canSend)
    {
        (_viewedId, ViewTitle, ViewMessage, CanSendViewed) = (id, title, null, canSend);
        // The document is rendered to PNG bytes and wrapped in a new Bitmap each time it is shown.
        ViewImage = new Bitmap(new MemoryStream(InvoiceRenderer.RenderPng(Data!, document, template, 1.5f)));
        IsViewOpen = true;
    }

    [RelayCommand]
    private void CloseForm() => IsFormOpen = false;

    [RelayCommand]
    private void CloseView() => IsViewOpen = false;

    [RelayCommand]
    private async Task SendViewed()
    {
        if (_viewedId is not { } id)
            return;
        // A null result means success. The message is set after OpenView, since a view shown
        // through ShowImage starts with no message.
        var message = await SendAsync(id) ?? "Sent by e-mail.".Translate();
        OpenView(id);
        ViewMessage = message;
    }
}
