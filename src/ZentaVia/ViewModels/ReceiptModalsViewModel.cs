/*
 * Reads scanned receipts into an editable review and, on save, stores the file as a receipt
 * together with a new expense or revenue made from its lines. ScanAsync calls the scanning
 * service, and its result fills the review's fields and one ReceiptLineItemViewModel per scanned
 * line. Each scanned line is matched to an existing product by name when close enough. SaveReview
 * checks the lines, builds the records and registers undo and redo actions. Preview, delete and
 * swap act on saved receipts, and every change raises ReceiptsChanged. _scanPath links a scan to
 * its retry and its save, so ScanAsync must run before either.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>
/// One scanned line in the receipt review, as its line row binds it: the product it is matched to, or a
/// suggestion to create one from the scanned name; a whole quantity from 1 and a price from 0, typed as text.
/// </summary>
public partial class ReceiptLineItemViewModel : ObservableObject
{
    /// <summary>
    /// Picking a product clears the missing-product error and, when not null, hides the
    /// create-product suggestion.
    /// </summary>
    [ObservableProperty] private Product? _selectedItem;
    [ObservableProperty] private bool _hasNewItemError;
    [ObservableProperty] private bool _hasSuggestion;
    [ObservableProperty] private string _suggestionText = "";
    /// <summary>
    /// Quantity and price are kept as the typed text so half-typed input stays as entered;
    /// TotalText is notified whenever either changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))] private string _quantityText = "1";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText))] private string _priceText = "0.00";

    /// <summary>The scanner was not sure of the price.</summary>
    [ObservableProperty] private bool _isCurrentPriceSuspicious;

    public string NewItemErrorMessage => "Please select a product.".Translate();

    /// <summary>
    /// Only plain digits parse, and the value must be at least 1: "3" gives 3, while "0", "1.5" and
    /// "-2" all give null.
    /// </summary>
    public int? Quantity => int.TryParse(QuantityText, NumberStyles.None, CultureInfo.InvariantCulture, out var q) && q >= 1 ? q : null;

    /// <summary>
    /// Accepts digits with a decimal point but no sign or thousands separator: "3.50" gives 3.50,
    /// while "-1" and "1,000" give null.
    /// </summary>
    public decimal? Price => decimal.TryParse(PriceText, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var p) ? p : null;

    /// <summary>
    /// An invalid part counts as 0 instead of failing; for example, quantity "2" and price "3.50"
    /// give "7.00", and 1234.5 shows as "1,234.50".
    /// </summary>
    public string TotalText => ((Quantity ?? 0) * (Price ?? 0)).ToString("N2", CultureInfo.InvariantCulture);

    partial void OnSelectedItemChanged(Product? value)
    {
        HasNewItemError = false;
        if (value != null)
            HasSuggestion = false;
    }

    /// <summary>A price the user typed is their own, no longer the scanner's guess.</summary>
    partial void OnPriceTextChanged(string value) => IsCurrentPriceSuspicious = false;
}

/// <summary>
/// Receipt scanning and the receipt modals: the review of a scanned receipt (which saves the receipt and the expense or
/// revenue it describes), the preview, and the changes the Receipts page makes (delete, swap expense/revenue).
/// Every change is undoable and raises <see cref="ReceiptsChanged"/>.
/// </summary>
public partial class ReceiptModalsViewModel : ViewModelBase
{
    /// <summary>
    /// Lines the scanner reads with confidence below 0.6 have their price flagged as suspicious in
    /// the review.
    /// </summary>
    private const double LowConfidence = 0.6;

    public IReadOnlyList<string> DocumentTypes { get; } = ["Receipt", "Statement", "Invoice", "Credit Note"];

    public IReadOnlyList<string> TransactionTypes { get; } = ["Expense", "Revenue"];

    [ObservableProperty] private bool _isReviewOpen;
    [ObservableProperty] private string _supplier = "";
    [ObservableProperty] private DateTime? _date;
    [ObservableProperty] private int _documentTypeIndex;
    [ObservableProperty] private string _transactionType = "Expense";
    [ObservableProperty] private decimal? _tax;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private IReadOnlyList<Product> _items = [];
    [ObservableProperty] private IReadOnlyList<string> _reviewImages = [];
    [ObservableProperty] private string _reviewFileName = "";

    [ObservableProperty] private bool _isScanning;
    [ObservableProperty] private bool _showScanError;
    [ObservableProperty] private string? _scanErrorMessage;
    [ObservableProperty] private string? _scanUsageText;

    [ObservableProperty] private bool _isPreviewOpen;
    [ObservableProperty] private string _previewTitle = "";
    [ObservableProperty] private string? _previewImagePath;
    [ObservableProperty] private string? _previewText;

    public ObservableCollection<ReceiptLineItemViewModel> LineItems { get; } = [];

    /// <summary>
    /// Formats zero in the current currency, then trims trailing zeros and points to leave just the
    /// symbol part.
    /// </summary>
    public string CurrencySymbol => CurrencyInfo.FormatAmount(0, CurrencyService.CurrentCurrencyCode).TrimEnd('0', '.');

    /// <summary>
    /// The file of the last scan, reused by RetryScan and stored by SaveReview; SaveReview refuses
    /// to save while it is null.
    /// </summary>
    private string? _scanPath;

    public event EventHandler? ReceiptsChanged;

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    /// <summary>Sends a file to the scanning service and opens the review of what it read; a refusal shows the error.</summary>
    public async Task ScanAsync(string path)
    {
        // The error panel is raised at the start and cleared only after a successful scan, so any
        // exception leaves it showing.
        _scanPath = path;
        (IsScanning, ShowScanError) = (true, true);
        try
        {
            var result = await ReceiptScanner.ScanAsync(path);
            ShowUsage(result.Used, result.Allowance);
            ShowScanError = false;
            OpenReview(path, result);
        }
        catch (Exception ex)
        {
            // An InvalidOperationException's message is shown as it stands; any other exception is
            // wrapped as the service being unreachable.
            ScanErrorMessage = ex is InvalidOperationException ? ex.Message : "The receipt scanning service could not be reached: {0}".TranslateFormat(ex.Message);
        }
        finally
        {
            IsScanning = false;
        }
        // Usage is fetched again after success and after failure, so the usage line follows the
        // service's own count.
        await RefreshUsageAsync();
    }

    [RelayCommand]
    private Task RetryScan() => _scanPath != null ? ScanAsync(_scanPath) : Task.CompletedTask;

    [RelayCommand]
    private void DismissScanError() => ShowScanError = false;

    /// <summary>Asks the service how many of this month's scans are used.</summary>
    public async Task RefreshUsageAsync()
    {
        try
        {
            // A null usage leaves the current text as it is, while any exception hides the usage
            // line.
            if (await ReceiptScanner.UsageAsync() is { } usage)
                ShowUsage(usage.Used, usage.Allowance);
        }
        catch (Exception)
        {
            ScanUsageText = null;
        }
    }

    private void ShowUsage(int used, int allowance) => ScanUsageText = "{0} of {1} AI scans used this month".TranslateFormat(used, allowance);

    private void OpenReview(string path, ScanResult result)
    {
        // The product list is re-read so line matching and the product pickers see the current
        // products.
        Items = Data?.Products.ToList() ?? [];
        (Supplier, Date, Tax, ErrorMessage, TransactionType) = (result.Supplier ?? "", result.Date ?? DateTime.Today, result.Tax, null, "Expense");
        // An unknown document type gives an IndexOf of -1, which Math.Max turns into 0 (Receipt);
        // "Statement" gives 1.
        DocumentTypeIndex = Math.Max(0, DocumentTypes.ToList().IndexOf(result.DocumentType ?? "Receipt"));
        ReviewFileName = Path.GetFileName(path);
        // Only image files get a preview image; other files show just their name.
        ReviewImages = ReceiptDisplayRow.IsImage(path) ? [path] : [];
        LineItems.Clear();
        foreach (var line in result.Lines ?? [])
        {
            // A product whose name is the scanned text give or take two letters is taken as the match.
            var match = Items.Select(p => (Product: p, Distance: LevenshteinDistance.Compute(p.Name.ToLowerInvariant(), line.Description.ToLowerInvariant())))
                .Where(x => x.Distance <= 2).OrderBy(x => x.Distance).Select(x => x.Product).FirstOrDefault();
            // An unmatched line offers to create a product from the scanned text; quantity is
            // shown as a whole number and price with two decimals.
            LineItems.Add(new ReceiptLineItemViewModel
            {
                SelectedItem = match, HasSuggestion = match == null, SuggestionText = line.Description,
                QuantityText = line.Quantity.ToString("0", CultureInfo.InvariantCulture), PriceText = line.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture),
                IsCurrentPriceSuspicious = line.Confidence < LowConfidence
            });
        }
        // A scan without lines still gets one empty line, so the review always has a row to fill
        // in.
        if (LineItems.Count == 0)
            LineItems.Add(new ReceiptLineItemViewModel());
        IsReviewOpen = true;
    }

    [RelayCommand]
    private void CloseReview() => IsReviewOpen = false;

    [RelayCommand]
    private void AddLine() => LineItems.Add(new ReceiptLineItemViewModel());

    [RelayCommand]
    private void RemoveItem(ReceiptLineItemViewModel? line)
    {
        // The last line cannot be removed, so the review never ends up with no lines.
        if (line != null && LineItems.Count > 1)
            LineItems.Remove(line);
    }

    [RelayCommand]
    private void DismissSuggestion(ReceiptLineItemViewModel? line)
    {
        if (line != null)
            line.HasSuggestion = false;
    }

    /// <summary>Creates the suggested product (the scanned name, as corrected, at the line's price) and picks it on the line.</summary>
    [RelayCommand]
    private void AddFromUnknownToSuggestion(ReceiptLineItemViewModel? line)
    {
        if (line == null || Data is not { } data || string.IsNullOrWhiteSpace(line.SuggestionText))
            return;
        // A price that does not parse gives the new product a unit price of 0.
        var product = new Product { Id = new IdGenerator(data).NextProductId(), Name = line.SuggestionText.Trim(), UnitPrice = line.Price ?? 0 };
        // The callback re-reads Items so the new product appears in the list the line picks from.
        AddRecord(data.Products, product, $"Add product '{product.Name}'", () => Items = data.Products.ToList());
        // Setting the product also clears the line's suggestion and its error through
        // OnSelectedItemChanged.
        line.SelectedItem = product;
    }

    /// <summary>Opens the product form; the product saved there goes on this line.</summary>
    [RelayCommand]
    private void AddNewItem(ReceiptLineItemViewModel? line) => CreateProductThen(product =>
    {
        // The list is refreshed before the product is picked, so the picker already contains it.
        Items = Data?.Products.ToList() ?? [];
        if (line != null)
            line.SelectedItem = product;
    });

    /// <summary>Checks the lines, then keeps the file as a receipt and records the expense (or revenue) it describes.</summary>
    [RelayCommand]
    private void SaveReview()
    {
        // Every line is marked first, so all missing products are flagged at once, not just the
        // first.
        foreach (var line in LineItems)
            line.HasNewItemError = line.SelectedItem == null;
        // Finds the first line with a bad quantity or price; the message numbers lines from 1, and
        // a bad quantity is reported ahead of a bad price on the same line.
        var invalid = LineItems.Select((l, i) => (l, i)).FirstOrDefault(x => x.l.Quantity == null || x.l.Price == null);
        ErrorMessage = invalid.l == null ? null
            : invalid.l.Quantity == null ? "Line {0}: the quantity has to be a whole number of at least 1.".TranslateFormat(invalid.i + 1)
            : "Line {0}: the price has to be a number of 0 or more.".TranslateFormat(invalid.i + 1);
        // Nothing is saved while any error stands or when no scanned file is known; the review
        // then stays open.
        if (Data is not { } data || _scanPath == null || ErrorMessage != null || LineItems.Any(l => l.HasNewItemError))
            return;

        // The null-forgiving reads are covered by the checks above, which return when any line
        // lacks a product, quantity or price.
        var lines = LineItems.Select(l => new LineItem { ProductId = l.SelectedItem!.Id, Description = l.SelectedItem.Name, Quantity = l.Quantity!.Value, UnitPrice = l.Price!.Value }).ToList();
        // A cleared date falls back to today and a missing tax to 0; the currency is the one
        // current at save time.
        var (date, tax, currency) = ((Date ?? DateTime.Today).Date, Tax ?? 0, CurrencyService.CurrentCurrencyCode);
        var receipt = new Receipt
        {
            Id = new IdGenerator(data).NextReceiptId(), FileName = ReviewFileName, Date = date, Supplier = Supplier.Trim(), TransactionType = TransactionType,
            Description = string.Join(", ", lines.Select(l => l.Description)), Amount = lines.Sum(l => l.Total) + tax, DocumentType = DocumentTypes[DocumentTypeIndex], IsAiScanned = true
        };
        // FilePath is set here, before the expense is built, because the expense's ReceiptPath
        // reads ReceiptFiles.FullPath(receipt).
        receipt.FilePath = ReceiptFiles.Store(_scanPath, receipt.Id);
        Action add, remove;
        if (TransactionType == "Expense")
        {
            // The expense holds the lines' total without tax, with tax kept apart (12.00 and 1.20
            // in the example), and gets a supplier id only when a supplier of that name exists,
            // ignoring case.
            var expense = new Expense
            {
                Id = new IdGenerator(data).NextExpenseId(), Date = date, Description = "Receipt from {0}".TranslateFormat(receipt.Supplier), Payee = receipt.Supplier,
                SupplierId = data.Suppliers.FirstOrDefault(s => string.Equals(s.Name, receipt.Supplier, StringComparison.OrdinalIgnoreCase))?.Id,
                Category = "Other", LineItems = lines, Amount = lines.Sum(l => l.Total), Tax = tax, OriginalCurrency = currency, ReceiptPath = ReceiptFiles.FullPath(receipt)
            };
            receipt.TransactionId = expense.Id;
            (add, remove) = (() => RecordLists.RestoreRecord(data.Expenses, expense), () => RecordLists.RemoveRecord(data.Expenses, expense));
        }
        else
        {
            // A revenue points back to the receipt by id, whereas an expense holds the receipt
            // file's path.
            var revenue = new Revenue { Id = new IdGenerator(data).NextRevenueId(), Date = date, Description = receipt.Description, LineItems = lines, Tax = tax, OriginalCurrency = currency, ReceiptId = receipt.Id };
            receipt.TransactionId = revenue.Id;
            (add, remove) = (() => RecordLists.RestoreRecord(data.Revenues, revenue), () => RecordLists.RemoveRecord(data.Revenues, revenue));
        }
        // The same add and remove actions serve now, for redo and for undo, so the entry and the
        // receipt always come and go together.
        add();
        data.Receipts.Add(receipt);
        // Undo removes the entry and then the receipt; redo adds them back in the order of the
        // first save.
        RecordChange($"Scan receipt '{receipt.Id}'", () => { remove(); RecordLists.RemoveRecord(data.Receipts, receipt); },
            () => { add(); RecordLists.RestoreRecord(data.Receipts, receipt); }, Changed);
        IsReviewOpen = false;
    }

    /// <summary>Shows a receipt's image, or the text of a text receipt, or its name with a note for other files.</summary>
    public void OpenPreview(Receipt receipt)
    {
        // Checks run in order: an existing image is shown, then a missing file is reported, then a
        // .txt file's text is shown, and anything else shows its name with a note.
        var path = ReceiptFiles.FullPath(receipt);
        PreviewTitle = "{0} · {1}".TranslateFormat(receipt.Id, receipt.FileName);
        PreviewImagePath = ReceiptDisplayRow.IsImage(path) && File.Exists(path) ? path : null;
        PreviewText = PreviewImagePath != null ? null
            : !File.Exists(path) ? "The receipt file is missing: {0}".TranslateFormat(path)
            : Path.GetExtension(path).Equals(".txt", StringComparison.OrdinalIgnoreCase) ? File.ReadAllText(path)
            : "{0}\n\nUse Download to open it with another program.".TranslateFormat(receipt.FileName);
        IsPreviewOpen = true;
    }

    [RelayCommand]
    private void ClosePreview() => IsPreviewOpen = false;

    /// <summary>Deletes receipts after asking; the expense or revenue each was for loses its receipt. Undoable.</summary>
    public async Task DeleteAsync(IReadOnlyList<string> ids)
    {
        if (Data is not { } data)
            return;
        // Ids with no receipt are skipped, and when none match nothing is asked or deleted.
        var receipts = data.Receipts.Where(r => ids.Contains(r.Id)).ToList();
        if (receipts.Count == 0 || !await ConfirmDeleteAsync("Delete Receipt".Translate(),
                "Are you sure you want to delete this receipt?\n\n{0}".TranslateFormat(string.Join(", ", receipts.Select(r => r.Id)))))
            return;
        // Each linked entry is kept with its current receipt link, so undo can restore exactly
        // what the deletion clears.
        var expenses = receipts.Select(r => data.Expenses.FirstOrDefault(e => e.Id == r.TransactionId)).OfType<Expense>().Select(e => (e, e.ReceiptPath)).ToList();
        var revenue = receipts.Select(r => data.Revenues.FirstOrDefault(v => v.Id == r.TransactionId)).OfType<Revenue>().Select(v => (v, v.ReceiptId)).ToList();
        // Used both for the deletion now and as the redo, so both clear the same links.
        void Delete()
        {
            receipts.ForEach(r => RecordLists.RemoveRecord(data.Receipts, r));
            expenses.ForEach(x => x.e.ReceiptPath = null);
            revenue.ForEach(x => x.v.ReceiptId = null);
        }
        Delete();
        RecordChange($"Delete receipts '{string.Join(", ", ids)}'", () =>
        {
            receipts.ForEach(r => RecordLists.RestoreRecord(data.Receipts, r));
            expenses.ForEach(x => x.e.ReceiptPath = x.ReceiptPath);
            revenue.ForEach(x => x.v.ReceiptId = x.ReceiptId);
        }, Delete, Changed);
    }

    /// <summary>Swaps a receipt between expense and revenue; the entry it made moves across with its lines, date and tax.</summary>
    public void Swap(string id)
    {
        if (Data is not { } data || data.Receipts.FirstOrDefault(r => r.Id == id) is not { } receipt)
            return;
        // The state before the swap, put back by undo.
        var before = receipt.Clone();
        // The type condition means at most one of expense and revenue is found, matching the
        // receipt's current type.
        var expense = data.Expenses.FirstOrDefault(e => e.Id == receipt.TransactionId && receipt.TransactionType == "Expense");
        var revenue = data.Revenues.FirstOrDefault(v => v.Id == receipt.TransactionId && receipt.TransactionType == "Revenue");
        var after = receipt.Clone();
        after.TransactionType = receipt.TransactionType == "Expense" ? "Revenue" : "Expense";
        Expense? newExpense = null;
        Revenue? newRevenue = null;
        // Lines are cloned so the new revenue does not share line objects with the expense it
        // replaces.
        if (expense != null)
            newRevenue = new Revenue
            {
                Id = new IdGenerator(data).NextRevenueId(), Date = expense.Date, Description = expense.Description, LineItems = expense.LineItems.Select(l => l.Clone()).ToList(),
                Tax = expense.Tax, OriginalCurrency = expense.OriginalCurrency, ReceiptId = receipt.Id
            };
        // The new expense takes the revenue's Subtotal as its amount with tax kept apart, and
        // points to the file by path instead of by id.
        if (revenue != null)
            newExpense = new Expense
            {
                Id = new IdGenerator(data).NextExpenseId(), Date = revenue.Date, Description = revenue.Description, Payee = receipt.Supplier, Category = "Other",
                LineItems = revenue.LineItems.Select(l => l.Clone()).ToList(), Amount = revenue.Subtotal, Tax = revenue.Tax, OriginalCurrency = revenue.OriginalCurrency,
                ReceiptPath = ReceiptFiles.FullPath(receipt)
            };
        // With no linked entry found, the receipt keeps its old transaction id and only its type
        // flips.
        after.TransactionId = newRevenue?.Id ?? newExpense?.Id ?? receipt.TransactionId;
        // Sets the receipt's type and link from the given snapshot; the forward flag decides which
        // entry of each pair is in its list.
        void Apply(Receipt values, bool forward)
        {
            (receipt.TransactionType, receipt.TransactionId) = (values.TransactionType, values.TransactionId);
            Move(data.Expenses, expense, newExpense, forward);
            Move(data.Revenues, revenue, newRevenue, forward);
        }
        Apply(after, true);
        RecordChange($"Swap receipt '{id}' to {after.TransactionType}", () => Apply(before, false), () => Apply(after, true), Changed);
    }

    /// <summary>Forward takes the old entry out and puts the new one in; backward the other way.</summary>
    private static void Move<T>(List<T> list, T? old, T? made, bool forward) where T : class
    {
        // Forward removes the old entry and restores the new one; backward does the reverse, and a
        // null entry is skipped.
        if (old != null)
            (forward ? (Action<List<T>, T>)RecordLists.RemoveRecord : RecordLists.RestoreRecord)(list, old);
        if (made != null)
            (forward ? (Action<List<T>, T>)RecordLists.RestoreRecord : RecordLists.RemoveRecord)(list, made);
    }

    private void Changed() => ReceiptsChanged?.Invoke(this, EventArgs.Empty);
}
