/*
 * Backs the revenue add and edit modal and the per-entry actions of the revenue page. Fill copies
 * a Revenue into observable form fields and RevenueLineItemViewModel rows. Save validates those
 * fields, builds a new Revenue from them, and then either copies it onto the entry held in
 * _editing or adds it under a fresh id. Each change is recorded through AddRecord or RecordChange
 * with undo and redo actions and Changed as the last argument. Changed raises RevenueChanged.
 * Locked edits and refused deletes are reported through Notice. Find returns null when no company
 * is open, so entry actions then do nothing.
 */
using System.Collections.ObjectModel;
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

/// <summary>One line of the revenue form: a product, how many (a whole number from 1) and the price of one (from 0).</summary>
public partial class RevenueLineItemViewModel : ObservableObject
{
    /// <summary>
    /// Starts at 1. Each change also notifies Total.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private decimal? _quantity = 1;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))] private decimal? _unitPrice = 0;
    [ObservableProperty] private Product? _selectedProduct;
    [ObservableProperty] private bool _hasProductError;

    /// <summary>
    /// Used only to format Total. It is set by whoever creates the row.
    /// </summary>
    public string Currency { get; set; } = "USD";

    /// <summary>
    /// A null quantity counts as 1 and a null price as 0, so 3 × 12.50 gives 37.50.
    /// </summary>
    public decimal Amount => (Quantity ?? 1) * (UnitPrice ?? 0);

    public string Total => CurrencyInfo.FormatAmount(Amount, Currency);

    partial void OnSelectedProductChanged(Product? value)
    {
        HasProductError = false;
        // The product's price is copied only while the line's price is null or 0, so a typed price
        // survives a product change.
        if (value != null && (UnitPrice ?? 0) == 0)
            UnitPrice = value.UnitPrice;
    }

    partial void OnQuantityChanged(decimal? value)
    {
        // Values are rounded, then clamped: 2.6 becomes 3, 0 and -5 become 1, and 2.5 becomes 2
        // because Math.Round rounds half to even. The corrected value re-enters this handler,
        // passes the check, and the chain stops.
        if (value is { } q && (q < 1 || q > 999999 || q != Math.Round(q)))
            Quantity = Math.Clamp(Math.Round(q), 1, 999999);
    }

    partial void OnUnitPriceChanged(decimal? value)
    {
        // Fractions are kept and only the range is enforced, so -3 becomes 0.
        if (value is { } p && (p < 0 || p > 999999999))
            UnitPrice = Math.Clamp(p, 0, 999999999);
    }
}

/// <summary>
/// The revenue form (add, edit) and every change to revenue made from the Revenue page: duplicate, delete, accept,
/// lost/damaged, returned, create invoice. Every change is undoable and raises <see cref="RevenueChanged"/>.
/// </summary>
public partial class RevenueModalsViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isModalOpen;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private Customer? _selectedCustomer;
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private decimal? _shipping;
    [ObservableProperty] private decimal? _tax;
    [ObservableProperty] private decimal? _discount;
    [ObservableProperty] private bool _showValidation;
    /// <summary>
    /// These are snapshots of company data, refreshed by Fill and CreateProduct.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Customer> _customers = [];
    [ObservableProperty] private IReadOnlyList<Product> _products = [];

    /// <summary>Why the last action was refused, shown on the Revenue page; null when nothing was refused.</summary>
    [ObservableProperty] private string? _notice;

    public ObservableCollection<RevenueLineItemViewModel> LineItems { get; } = [];

    /// <summary>
    /// Holds the entry being edited, or null when adding. It decides whether Save copies or adds,
    /// and which currency new lines use.
    /// </summary>
    private Revenue? _editing;

    public event EventHandler? RevenueChanged;

    public string ModalTitle => IsEditing ? "Edit Revenue".Translate() : "Add Revenue".Translate();

    /// <summary>
    /// Empty until Save turns on ShowValidation, so a fresh form shows no error.
    /// </summary>
    public string? CustomerError => ShowValidation && SelectedCustomer == null ? "Please select a customer.".Translate() : null;

    partial void OnIsEditingChanged(bool value) => OnPropertyChanged(nameof(ModalTitle));

    partial void OnShowValidationChanged(bool value) => OnPropertyChanged(nameof(CustomerError));

    partial void OnSelectedCustomerChanged(Customer? value) => OnPropertyChanged(nameof(CustomerError));

    /// <summary>The status a revenue entry shows.</summary>
    public static string StatusOf(Revenue r) =>
        r.IsLostDamaged ? "Lost/Damaged" : r.IsReturned ? "Returned" : r.IsPendingAcceptance ? "Pending" : r.InvoiceId != null ? "Invoiced" : "Completed";

    public void OpenAddModal()
    {
        _editing = null;
        // Starts the form with one empty row. That row has no product, so Save flags it until one
        // is picked.
        Fill(new Revenue { Date = DateTime.Today, OriginalCurrency = Currency, LineItems = [new LineItem()] });
        IsEditing = false;
        IsModalOpen = true;
    }

    /// <summary>Opens the form on an entry; a locked entry (closed books) is refused.</summary>
    public void OpenEditModal(string id)
    {
        // An unknown id, or no open company, leaves the modal closed without a notice.
        if (Find(id) is not { } revenue)
            return;
        if (revenue.IsLocked)
        {
            Notice = "{0} is locked: its books are closed, so it can't be edited.".TranslateFormat(id);
            return;
        }
        _editing = revenue;
        Fill(revenue);
        IsEditing = true;
        IsModalOpen = true;
    }

    [RelayCommand]
    private void Close() => IsModalOpen = false;

    /// <summary>
    /// New rows use the edited entry's currency, otherwise the current currency.
    /// </summary>
    [RelayCommand]
    private void AddLineItem() => LineItems.Add(new RevenueLineItemViewModel { Currency = _editing?.OriginalCurrency ?? Currency });

    [RelayCommand]
    private void RemoveLineItem(RevenueLineItemViewModel? line)
    {
        // Keeps at least one row in the form.
        if (line != null && LineItems.Count > 1)
            LineItems.Remove(line);
    }

    /// <summary>Opens the product form; the product saved there goes on this line.</summary>
    [RelayCommand]
    private void CreateProduct(RevenueLineItemViewModel? line) => CreateProductThen(product =>
    {
        // Refreshes the list first, so the new product is among the picker's choices when it is
        // assigned to the row.
        Products = Data?.Products.ToList() ?? [];
        if (line != null)
            line.SelectedProduct = product;
    });

    [RelayCommand]
    private void Save()
    {
        ShowValidation = true;
        // Every row is flagged at once, so all missing products show together rather than one per
        // save.
        foreach (var line in LineItems)
            line.HasProductError = line.SelectedProduct == null;
        // With no company, no customer, or a row without a product, the modal stays open.
        if (Data is not { } data || CustomerError != null || LineItems.Any(l => l.HasProductError))
            return;
        // Null fields default to today and zeros. Each line's description is copied from the
        // product name at save time.
        var values = new Revenue
        {
            CustomerId = SelectedCustomer!.Id, Date = (Date ?? DateTime.Today).Date, OriginalCurrency = _editing?.OriginalCurrency ?? Currency,
            Shipping = Shipping ?? 0, Tax = Tax ?? 0, Discount = Discount ?? 0,
            LineItems = LineItems.Select(l => new LineItem
            {
                ProductId = l.SelectedProduct!.Id, Description = l.SelectedProduct.Name, Quantity = l.Quantity ?? 1, UnitPrice = l.UnitPrice ?? 0
            }).ToList()
        };
        if (_editing is { } revenue)
        {
            // The clone taken before Copy is what undo restores.
            var before = revenue.Clone();
            Copy(values, revenue);
            RecordChange($"Edit revenue '{revenue.Id}'", () => Copy(before, revenue), () => Copy(values, revenue), Changed);
        }
        else
        {
            // The id comes from the company data, so an added entry gets one when it is saved.
            values.Id = new IdGenerator(data).NextRevenueId();
            AddRecord(data.Revenues, values, $"Add revenue '{values.Id}'", Changed);
        }
        // Reached only after a valid save, so a failed validation keeps the form open.
        IsModalOpen = false;
    }

    /// <summary>Adds a copy of an entry under a new id, without its invoice, receipt or state.</summary>
    public void Duplicate(string id)
    {
        if (Data is not { } data || Find(id) is not { } revenue)
            return;
        // The copy drops the invoice, receipt and schedule links and clears all state flags, so it
        // starts as a plain completed entry.
        var copy = revenue.Clone();
        copy.Id = new IdGenerator(data).NextRevenueId();
        (copy.InvoiceId, copy.ReceiptId, copy.RecurringScheduleId) = (null, null, null);
        (copy.IsPendingAcceptance, copy.IsLostDamaged, copy.IsReturned, copy.IsLocked) = (false, false, false, false);
        AddRecord(data.Revenues, copy, $"Duplicate revenue '{id}'", Changed);
    }

    /// <summary>Deletes entries after asking; invoiced and locked entries are refused and stay.</summary>
    public async Task DeleteAsync(IReadOnlyList<string> ids)
    {
        if (Data is not { } data)
            return;
        // Ids with no entry are dropped silently.
        var chosen = ids.Select(Find).OfType<Revenue>().ToList();
        var refused = chosen.Where(r => r.InvoiceId != null || r.IsLocked).ToList();
        var deletable = chosen.Except(refused).ToList();
        // Set even when some entries can still be deleted, and cleared when none are refused.
        Notice = refused.Count == 0 ? null
            : "{0}: invoiced or locked revenue can't be deleted.".TranslateFormat(string.Join(", ", refused.Select(r => r.Id)));
        // The confirmation lists only the deletable ids. Cancelling leaves every entry in place.
        if (deletable.Count == 0 || !await ConfirmDeleteAsync("Delete Revenue".Translate(),
                "Are you sure you want to delete this revenue?\n\n{0}".TranslateFormat(string.Join(", ", deletable.Select(r => r.Id)))))
            return;
        // Removal happens before RecordChange, whose undo restores each entry and whose redo
        // removes it again.
        foreach (var r in deletable)
            RecordLists.RemoveRecord(data.Revenues, r);
        RecordChange($"Delete revenue '{string.Join(", ", deletable.Select(r => r.Id))}'",
            () => deletable.ForEach(r => RecordLists.RestoreRecord(data.Revenues, r)),
            () => deletable.ForEach(r => RecordLists.RemoveRecord(data.Revenues, r)), Changed);
    }

    /// <summary>Accepts an entry a recurring schedule made, so it counts.</summary>
    public void Accept(string id) => SetFlag(id, "Accept revenue", r => r.IsPendingAcceptance, (r, v) => r.IsPendingAcceptance = v, false);

    public void SetLostDamaged(string id, bool value) =>
        SetFlag(id, value ? "Mark revenue lost/damaged" : "Undo lost/damaged", r => r.IsLostDamaged, (r, v) => r.IsLostDamaged = v, value);

    public void SetReturned(string id, bool value) =>
        SetFlag(id, value ? "Mark revenue returned" : "Undo return", r => r.IsReturned, (r, v) => r.IsReturned = v, value);

    private void SetFlag(string id, string description, Func<Revenue, bool> get, Action<Revenue, bool> set, bool value)
    {
        // Does nothing when the flag already has the value, so no empty undo step is recorded.
        // Because of this check, !value is always the previous value that undo restores.
        if (Find(id) is not { } revenue || get(revenue) == value)
            return;
        set(revenue, value);
        RecordChange($"{description} '{id}'", () => set(revenue, !value), () => set(revenue, value), Changed);
    }

    /// <summary>Shows the receipt kept for an entry.</summary>
    public void ViewReceipt(string id)
    {
        // Needs both a ReceiptId on the entry and a matching receipt in the company data;
        // otherwise nothing opens.
        if (Find(id)?.ReceiptId is { } receiptId && Data?.Receipts.FirstOrDefault(r => r.Id == receiptId) is { } receipt)
            App.ReceiptModalsViewModel.OpenPreview(receipt);
    }

    /// <summary>
    /// Makes a draft invoice for the customer with the entry's lines (shipping and discount as lines, its tax as the rate)
    /// and links the two: the entry gets the invoice's id, the invoice the entry's. Returns the invoice's id.
    /// </summary>
    public string? CreateInvoice(string id)
    {
        // Returns null for an entry that already has an invoice.
        if (Data is not { } data || Find(id) is not { } revenue || revenue.InvoiceId != null)
            return null;
        // Lines are cloned so the invoice and the entry share no line objects. Discount becomes a
        // line with a negative price.
        var lines = revenue.LineItems.Select(l => l.Clone()).ToList();
        if (revenue.Shipping != 0)
            lines.Add(new LineItem { Description = "Shipping".Translate(), UnitPrice = revenue.Shipping });
        if (revenue.Discount != 0)
            lines.Add(new LineItem { Description = "Discount".Translate(), UnitPrice = -revenue.Discount });
        var subtotal = lines.Sum(l => l.Total);
        var invoice = new Invoice
        {
            Id = new IdGenerator(data).NextInvoiceId(), CustomerId = revenue.CustomerId, IssueDate = revenue.Date, DueDate = revenue.Date.AddDays(30),
            LineItems = lines, TaxRate = subtotal == 0 ? 0 : Math.Round(revenue.Tax / subtotal * 100, 4), RevenueId = revenue.Id, CreatedAt = DateTime.Now
        };
        invoice.AddHistory("Created", "From revenue {0}".TranslateFormat(revenue.Id));
        // The invoice is added and linked before RecordChange, whose undo removes it and clears
        // the link.
        data.Invoices.Add(invoice);
        revenue.InvoiceId = invoice.Id;
        RecordChange($"Create invoice for revenue '{id}'",
            () => { RecordLists.RemoveRecord(data.Invoices, invoice); revenue.InvoiceId = null; },
            () => { RecordLists.RestoreRecord(data.Invoices, invoice); revenue.InvoiceId = invoice.Id; }, Changed);
        return invoice.Id;
    }

    /// <summary>Shows a linked invoice in the invoice view.</summary>
    public static void OpenInvoice(string invoiceId) => App.InvoiceModalsViewModel.OpenView(invoiceId);

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    private static string Currency => CurrencyService.CurrentCurrencyCode;

    private static Revenue? Find(string id) => Data?.Revenues.FirstOrDefault(r => r.Id == id);

    private void Fill(Revenue revenue)
    {
        ShowValidation = false;
        Notice = null;
        // Reloads the choice lists, so each opening sees current customers and products.
        Customers = Data?.Customers.ToList() ?? [];
        Products = Data?.Products.ToList() ?? [];
        // A customer missing from the list leaves the choice null, so Save shows the customer
        // error.
        SelectedCustomer = Customers.FirstOrDefault(c => c.Id == revenue.CustomerId);
        Date = revenue.Date;
        (Shipping, Tax, Discount) = (revenue.Shipping, revenue.Tax, revenue.Discount);
        LineItems.Clear();
        foreach (var line in revenue.LineItems)
            LineItems.Add(new RevenueLineItemViewModel
            {
                Currency = revenue.OriginalCurrency, SelectedProduct = Products.FirstOrDefault(p => p.Id == line.ProductId), Quantity = line.Quantity, UnitPrice = line.UnitPrice
            });
    }

    /// <summary>
    /// Copies the editable fields and clones the lines. The id, state flags, invoice and receipt
    /// links are left untouched, so edits and undo never change them.
    /// </summary>
    private static void Copy(Revenue from, Revenue to)
    {
        (to.CustomerId, to.Date, to.OriginalCurrency, to.Shipping, to.Tax, to.Discount) =
            (from.CustomerId, from.Date, from.OriginalCurrency, from.Shipping, from.Tax, from.Discount);
        to.LineItems = from.LineItems.Select(l => l.Clone()).ToList();
    }

    /// <summary>
    /// The final argument to every recorded change, so listeners hear of adds, edits, undo and redo
    /// alike.
    /// </summary>
    private void Changed() => RevenueChanged?.Invoke(this, EventArgs.Empty);
}
