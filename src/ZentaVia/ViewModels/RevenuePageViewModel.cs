/*
 * Builds the Revenue table from the open company's revenue records and routes each row action to
 * the revenue modals. LoadRevenue turns every record into a RevenueDisplayItem with its money text
 * already formatted and keeps them all in _allRevenue. FilterRevenue then searches, sorts and
 * pages that list into the bound Revenue collection. A change reported by the revenue or receipt
 * modals, or an undo on "Revenue", reloads from the data, while sort, page and debounced search
 * changes only refilter. Check marks live on the rows; UpdateSelection counts them and drives the
 * select-all box, and row commands pass just the row's Id on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One row of the Revenue table, as the code-built row in RevenuePage.axaml.cs binds it.</summary>
public partial class RevenueDisplayItem : ObservableObject
{
    /// <summary>
    /// Only IsSelected can change on a built row; every other value is init-only, so an edited
    /// record shows up only when LoadRevenue builds new rows.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public string Id { get; init; } = "";
    public bool IsHighlighted { get; init; }
    public bool IsRecurring { get; init; }
    public string CustomerName { get; init; } = "";
    /// <summary>
    /// Takes the upper-cased first letter of at most the first two words: "north shore bakery"
    /// gives "NS", and an empty name gives an empty string. RemoveEmptyEntries keeps w[0] from
    /// being read on an empty piece when a name has double spaces.
    /// </summary>
    public string CustomerInitials => string.Concat(CustomerName.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
    public bool HasCustomerImage => CustomerImage != null;
    public Avalonia.Media.IImage? CustomerImage { get; init; }
    public string ProductName { get; init; } = "";
    public string ProductSuffix { get; init; } = "";
    public DateTime Date { get; init; }
    public string DateText => DateFormatService.Format(Date);
    public decimal Quantity { get; init; }
    /// <summary>
    /// Shows at most two decimals and no trailing zeros: 2.50 shows "2.5", 3 shows "3", 1.239 shows
    /// "1.24".
    /// </summary>
    public string QuantityText => Quantity.ToString("0.##");
    public string UnitPriceText { get; init; } = "";
    public string ShippingText { get; init; } = "";
    public string TaxText { get; init; } = "";
    public string DiscountText { get; init; } = "";
    public decimal Total { get; init; }
    public string TotalText { get; init; } = "";
    public bool IsPaid { get; init; }
    public bool HasReceipt { get; init; }
    /// <summary>
    /// A row with an invoice but no receipt counts as not applicable rather than missing; only a
    /// row with neither is marked missing.
    /// </summary>
    public bool IsReceiptNotApplicable => !HasReceipt && HasInvoice;
    public bool IsReceiptMissing => !HasReceipt && !HasInvoice;
    public string Status { get; init; } = "";
    public string? StatusNote { get; init; }
    public bool HasStatusNote => StatusNote != null;
    public string? InvoiceId { get; init; }
    public bool HasInvoice => InvoiceId != null;
    public bool IsPendingAcceptance { get; init; }
    public bool IsLocked { get; init; }
    public bool IsLostDamaged { get; init; }
    public bool IsReturned { get; init; }
    /// <summary>
    /// Lost/damaged and returned exclude each other, and a locked row can take neither;
    /// CanMarkAsReturned uses the same test.
    /// </summary>
    public bool CanMarkAsLostDamaged => !IsLostDamaged && !IsReturned && !IsLocked;
    public bool CanMarkAsReturned => !IsLostDamaged && !IsReturned && !IsLocked;
    /// <summary>
    /// No second invoice for a row, and none while a scheduled row still waits to be accepted.
    /// </summary>
    public bool CanCreateInvoice => !HasInvoice && !IsPendingAcceptance;
}

/// <summary>
/// The Revenue page: the revenue table with search, sort, paging, column choice and selection, and the row actions.
/// The form and every change are owned by <see cref="RevenueModalsViewModel"/>; this page reloads on its changes.
/// </summary>
public partial class RevenuePageViewModel : SortablePageViewModelBase
{
    public RevenueTableColumnWidths ColumnWidths => App.RevenueColumnWidths;

    public SelectionState Selection { get; } = new() { ShowCheckboxes = true };

    /// <summary>The revenue form and actions; the page shows their <see cref="RevenueModalsViewModel.Notice"/>.</summary>
    public RevenueModalsViewModel Modals => App.RevenueModalsViewModel;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    protected override void OnSortOrPageChanged() => FilterRevenue();

    /// <summary>
    /// Static so the instance field initializers below can call Load on it; each Load key has to
    /// match a key in this table, and ColumnVisibility hands the same set to the base class.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Revenue", new Dictionary<string, bool>
    {
        ["Id"] = true, ["Customer"] = true, ["Product"] = true, ["Date"] = true, ["Quantity"] = false, ["UnitPrice"] = false,
        ["Shipping"] = false, ["Tax"] = true, ["Discount"] = false, ["Total"] = true, ["Receipt"] = true, ["Status"] = true, ["Invoice"] = true,
    });

    [ObservableProperty] private bool _showIdColumn = ColumnDefaults.Load("Id");
    [ObservableProperty] private bool _showCustomerColumn = ColumnDefaults.Load("Customer");
    [ObservableProperty] private bool _showProductColumn = ColumnDefaults.Load("Product");
    [ObservableProperty] private bool _showDateColumn = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _showQuantityColumn = ColumnDefaults.Load("Quantity");
    [ObservableProperty] private bool _showUnitPriceColumn = ColumnDefaults.Load("UnitPrice");
    [ObservableProperty] private bool _showShippingColumn = ColumnDefaults.Load("Shipping");
    [ObservableProperty] private bool _showTaxColumn = ColumnDefaults.Load("Tax");
    [ObservableProperty] private bool _showDiscountColumn = ColumnDefaults.Load("Discount");
    [ObservableProperty] private bool _showTotalColumn = ColumnDefaults.Load("Total");
    [ObservableProperty] private bool _showReceiptColumn = ColumnDefaults.Load("Receipt");
    [ObservableProperty] private bool _showStatusColumn = ColumnDefaults.Load("Status");
    [ObservableProperty] private bool _showInvoiceColumn = ColumnDefaults.Load("Invoice");
    [ObservableProperty] private string? _searchQuery;
    [ObservableProperty] private int _selectedCount;
    [ObservableProperty] private bool _isAllSelected;

    /// <summary>
    /// Holds only the current page; _allRevenue keeps every row, which the selection count and
    /// DeleteSelected read.
    /// </summary>
    public BatchObservableCollection<RevenueDisplayItem> Revenue { get; } = new();

    public bool HasSelection => SelectedCount > 0;

    private readonly List<RevenueDisplayItem> _allRevenue = [];

    public RevenuePageViewModel()
    {
        LoadRevenue();
        EnableDeferredUndoRefresh(p => p == "Revenue", LoadRevenue);
        // Cleanup removes both handlers; while they are attached, these App-level objects keep
        // this page referenced and reload it on each change.
        App.RevenueModalsViewModel.RevenueChanged += OnRevenueChanged;
        App.ReceiptModalsViewModel.ReceiptsChanged += OnRevenueChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        App.RevenueModalsViewModel.RevenueChanged -= OnRevenueChanged;
        App.ReceiptModalsViewModel.ReceiptsChanged -= OnRevenueChanged;
    }

    /// <summary>
    /// Any change, whatever its sender or arguments, rebuilds the whole table.
    /// </summary>
    private void OnRevenueChanged(object? sender, EventArgs e) => LoadRevenue();

    /// <summary>
    /// HasSelection is computed, so its change is raised by hand each time the count moves.
    /// </summary>
    partial void OnSelectedCountChanged(int value) => OnPropertyChanged(nameof(HasSelection));

    private void LoadRevenue()
    {
        // Rows are built new on every load, so a reload clears every check mark.
        _allRevenue.Clear();
        var data = App.CompanyManager.CompanyData;
        // With no company open the list stays empty and the table shows nothing.
        foreach (var r in data?.Revenues ?? [])
        {
            // Each record's amounts are formatted with its own OriginalCurrency, not a page-wide
            // currency.
            string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, r.OriginalCurrency);
            // data is not null inside the loop, since a null company gives an empty sequence; an
            // invoice Id with no matching invoice gives null here, which counts as paid below.
            var invoice = r.InvoiceId == null ? null : data!.Invoices.FirstOrDefault(i => i.Id == r.InvoiceId);
            // The first line item names the product and gives the unit price; a record with three
            // items shows its first description plus " +2 more". With no items both texts are
            // empty.
            var first = r.LineItems.FirstOrDefault();
            var status = RevenueModalsViewModel.StatusOf(r);
            // IsPaid is true with no invoice or a Paid one. The pending-acceptance note wins over
            // the invoice note, and a discount of 5 is shown as Money(-5), while no discount
            // leaves the cell blank.
            _allRevenue.Add(new RevenueDisplayItem
            {
                Id = r.Id, Date = r.Date, IsRecurring = r.RecurringScheduleId != null,
                CustomerName = data!.Customers.FirstOrDefault(c => c.Id == r.CustomerId)?.Name ?? "",
                ProductName = first?.Description ?? "",
                ProductSuffix = r.LineItems.Count > 1 ? " " + "+{0} more".TranslateFormat(r.LineItems.Count - 1) : "",
                Quantity = r.LineItems.Sum(l => l.Quantity),
                UnitPriceText = first == null ? "" : Money(first.UnitPrice),
                ShippingText = Money(r.Shipping), TaxText = Money(r.Tax), DiscountText = r.Discount > 0 ? Money(-r.Discount) : "",
                Total = r.Total, TotalText = Money(r.Total),
                IsPaid = invoice == null || invoice.Status == Core.Models.Invoices.InvoiceStatus.Paid,
                HasReceipt = r.ReceiptId != null, InvoiceId = r.InvoiceId,
                Status = status,
                StatusNote = r.IsPendingAcceptance ? "Generated from a schedule. Accept it to count it.".Translate()
                    : invoice != null ? "Invoice {0}: {1}".TranslateFormat(invoice.Id, invoice.Status.ToString().Translate()) : null,
                IsPendingAcceptance = r.IsPendingAcceptance, IsLocked = r.IsLocked, IsLostDamaged = r.IsLostDamaged, IsReturned = r.IsReturned,
            });
        }
        // Refilters with the current search, sort and page, so a reload keeps the view the user
        // had.
        FilterRevenue();
    }

    private void FilterRevenue()
    {
        var results = _allRevenue.ToList();
        // Search looks at customer, product, Id and invoice Id; UnitPrice, Shipping, Tax, Discount
        // and Receipt have no sort key in this table.
        results = SearchAndSort(results, SearchQuery, r => new[] { r.CustomerName, r.ProductName, r.Id, r.InvoiceId ?? "" }, SortColumn, SortDirection, new Dictionary<string, Func<RevenueDisplayItem, object?>>
            {
                ["Id"] = r => r.Id,
                ["Customer"] = r => r.CustomerName,
                ["Product"] = r => r.ProductName,
                ["Date"] = r => r.Date,
                ["Quantity"] = r => r.Quantity,
                ["Total"] = r => r.Total,
                ["Status"] = r => r.Status,
                ["Invoice"] = r => r.InvoiceId,
            }, r => r.Id);
        // The page's rows go in with one ReplaceAll, and the selection is recounted because the
        // select-all state depends on which rows are shown.
        Revenue.ReplaceAll(Paginate(results, "sale"));
        UpdateSelection();
    }

    /// <summary>
    /// Runs after the typing pause and goes back to the first page, so a shorter result is not
    /// looked at from a later page number.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterRevenue();
    });

    /// <summary>Counts the checked rows (the row check boxes call it).</summary>
    public void UpdateSelection()
    {
        // Counts over all rows, so rows checked on other pages or hidden by the search still
        // count, while IsAllSelected looks only at the shown page: three checked here and two on
        // page 2 give 5.
        SelectedCount = _allRevenue.Count(r => r.IsSelected);
        // The flag stops OnIsAllSelectedChanged from acting on this update: unchecking one row
        // turns IsAllSelected false, which without the guard would uncheck every shown row.
        _counting = true;
        // An empty page never shows as all selected.
        IsAllSelected = Revenue.Count > 0 && Revenue.All(r => r.IsSelected);
        _counting = false;
    }

    private bool _counting;

    partial void OnIsAllSelectedChanged(bool value)
    {
        if (_counting)
            return;
        // Only the shown rows change; checks on other pages or hidden by the search stay as they
        // were.
        foreach (var row in Revenue)
            row.IsSelected = value;
        UpdateSelection();
    }

    [RelayCommand]
    private void DismissNotice() => Modals.Notice = null;

    [RelayCommand]
    private void OpenAddModal() => App.RevenueModalsViewModel.OpenAddModal();

    [RelayCommand]
    private void Edit(RevenueDisplayItem? row) => Run(row, App.RevenueModalsViewModel.OpenEditModal);

    [RelayCommand]
    private void Duplicate(RevenueDisplayItem? row) => Run(row, App.RevenueModalsViewModel.Duplicate);

    [RelayCommand]
    private async Task Delete(RevenueDisplayItem? row)
    {
        if (row != null)
            await App.RevenueModalsViewModel.DeleteAsync([row.Id]);
    }

    /// <summary>
    /// Takes checked rows from the full list, so rows on other pages or hidden by the search are
    /// deleted too.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSelected() => await App.RevenueModalsViewModel.DeleteAsync(_allRevenue.Where(r => r.IsSelected).Select(r => r.Id).ToList());

    [RelayCommand]
    private void AcceptRecurring(RevenueDisplayItem? row) => Run(row, App.RevenueModalsViewModel.Accept);

    [RelayCommand]
    private void ViewReceipt(RevenueDisplayItem? row) => Run(row, App.RevenueModalsViewModel.ViewReceipt);

    [RelayCommand]
    private void MarkAsLostDamaged(RevenueDisplayItem? row) => Run(row, id => App.RevenueModalsViewModel.SetLostDamaged(id, true));

    [RelayCommand]
    private void UndoLostDamaged(RevenueDisplayItem? row) => Run(row, id => App.RevenueModalsViewModel.SetLostDamaged(id, false));

    [RelayCommand]
    private void MarkAsReturned(RevenueDisplayItem? row) => Run(row, id => App.RevenueModalsViewModel.SetReturned(id, true));

    [RelayCommand]
    private void UndoReturn(RevenueDisplayItem? row) => Run(row, id => App.RevenueModalsViewModel.SetReturned(id, false));

    [RelayCommand]
    private void CreateInvoice(RevenueDisplayItem? row) => Run(row, id => App.RevenueModalsViewModel.CreateInvoice(id));

    /// <summary>
    /// Takes the invoice Id itself, not the row; a null Id does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenInvoice(string? invoiceId)
    {
        if (invoiceId != null)
            RevenueModalsViewModel.OpenInvoice(invoiceId);
    }

    /// <summary>
    /// Shared null guard: a command called without a row does nothing, otherwise the action gets
    /// the row's Id.
    /// </summary>
    private static void Run(RevenueDisplayItem? row, Action<string> action)
    {
        if (row != null)
            action(row.Id);
    }
}
