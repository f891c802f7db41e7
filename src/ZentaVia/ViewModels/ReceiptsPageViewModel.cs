/*
 * Builds the receipt list for the page from the open company's receipts. LoadReceipts turns each
 * stored receipt into a ReceiptDisplayRow and fills the stat-card counts. FilterReceipts narrows
 * those rows by date range and type, then passes them to the base class's search, sort and paging
 * before replacing the shown collection. Filter, search, sort and page changes go back through
 * FilterReceipts; the modals' change event and matching undos go back through LoadReceipts. Checks
 * live on the rows themselves, and export and delete look the checked rows back up in the company
 * data by Id.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text;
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

/// <summary>One receipt as the list row (ReceiptsPage.axaml) and the grid card (BuildReceiptCard) show it.</summary>
public partial class ReceiptDisplayRow : ObservableObject
{
    /// <summary>
    /// Kept on the row so a check survives paging and filtering; LoadReceipts builds new rows, so
    /// after a reload no row is checked.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public string Id { get; init; } = "";
    public string ReceiptFileName { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string Description { get; init; } = "";
    public bool HasDescription => Description != "";
    public DateTime Date { get; init; }
    public string FormattedDate => DateFormatService.Format(Date);
    public decimal Amount { get; init; }
    /// <summary>
    /// Formatted once at load with the currency code current then, unlike FormattedDate, which
    /// formats on each read.
    /// </summary>
    public string FormattedAmount { get; init; } = "";
    public bool IsExpense { get; init; }
    /// <summary>
    /// Any TransactionType other than "Expense" reads as revenue here, while the Revenue stat card
    /// counts only the exact "Revenue" type.
    /// </summary>
    public bool IsRevenue => !IsExpense;
    public bool IsAiGenerated { get; init; }

    /// <summary>The stored file.</summary>
    public string ImagePath { get; init; } = "";
    public bool IsImageFile => IsImage(ImagePath);
    /// <summary>
    /// Checks the disk on every read, so a file removed after load hides the image without a
    /// reload.
    /// </summary>
    public bool HasImage => IsImageFile && File.Exists(ImagePath);
    public bool IsPdf => Path.GetExtension(ImagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Every file that is not an image gets the badge, including PDFs and files with no extension.
    /// </summary>
    public bool ShowFileBadge => !IsImageFile;
    /// <summary>
    /// For example "scan.pdf" gives "PDF"; a path with no extension gives an empty label.
    /// </summary>
    public string FileTypeLabel => Path.GetExtension(ImagePath).TrimStart('.').ToUpperInvariant();

    /// <summary>
    /// The extension is lower-cased first, so ".JPG" and ".Png" count as images.
    /// </summary>
    public static bool IsImage(string path) => Path.GetExtension(path).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".webp";
}

/// <summary>
/// The Receipts page: the company's receipt files with stat cards, search and filters, grid and list views, sort,
/// paging, column choice, a selection mode (export, delete), scanning by button or by dropping a file, and the row
/// actions. Scanning, the review and every change are owned by <see cref="ReceiptModalsViewModel"/>.
/// </summary>
public partial class ReceiptsPageViewModel : SortablePageViewModelBase
{
    /// <summary>
    /// These strings are compared as they stand against FilterType in FilterReceipts, so "All" is
    /// the one value that turns the type filter off.
    /// </summary>
    public IReadOnlyList<string> FilterTypes { get; } = ["All", "Expense", "Revenue"];

    public ReceiptsTableColumnWidths ColumnWidths => App.ReceiptsColumnWidths;

    public ReceiptModalsViewModel Modals => App.ReceiptModalsViewModel;

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    /// <summary>
    /// Sort and page changes refilter from the full list rather than reordering the rows already
    /// shown.
    /// </summary>
    protected override void OnSortOrPageChanged() => FilterReceipts();

    /// <summary>
    /// These keys are the names read by the Load calls below, and they match the sort keys in
    /// FilterReceipts.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("Receipts", new Dictionary<string, bool>
    {
        ["Id"] = true, ["Supplier"] = true, ["Date"] = true, ["Type"] = true, ["Amount"] = true,
    });

    [ObservableProperty] private bool _showIdColumn = ColumnDefaults.Load("Id");
    [ObservableProperty] private bool _showSupplierColumn = ColumnDefaults.Load("Supplier");
    [ObservableProperty] private bool _showDateColumn = ColumnDefaults.Load("Date");
    [ObservableProperty] private bool _showTypeColumn = ColumnDefaults.Load("Type");
    [ObservableProperty] private bool _showAmountColumn = ColumnDefaults.Load("Amount");
    [ObservableProperty] private string? _searchQuery;
    [ObservableProperty] private int _totalReceipts;
    [ObservableProperty] private int _expenseReceipts;
    [ObservableProperty] private int _revenueReceipts;
    [ObservableProperty] private int _aiScannedReceipts;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsListView))] private bool _isGridView;
    [ObservableProperty] private bool _isSelectionMode;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))] private int _selectedCount;
    /// <summary>
    /// Set two ways: UpdateSelection computes it from the shown page, and the header checkbox sets
    /// it, which checks or unchecks that page through OnIsAllSelectedChanged.
    /// </summary>
    [ObservableProperty] private bool _isAllSelected;
    [ObservableProperty] private bool _isDragOver;
    [ObservableProperty] private bool _isFilterModalOpen;
    [ObservableProperty] private DateTime? _filterFrom;
    [ObservableProperty] private DateTime? _filterTo;
    [ObservableProperty] private string _filterType = "All";
    /// <summary>
    /// The number of active filters, recomputed only in ApplyFilters, so editing a filter field
    /// without applying leaves it unchanged.
    /// </summary>
    [ObservableProperty] private int _filterCount;

    public BatchObservableCollection<ReceiptDisplayRow> Receipts { get; } = new();

    public bool IsListView => !IsGridView;

    public bool HasSelection => SelectedCount > 0;

    public string? ScanUsageText => Modals.ScanUsageText;

    /// <summary>The header sorts through this name.</summary>
    public IRelayCommand<string?> SortByCommand => SortCommand;

    /// <summary>
    /// Every receipt of the company as a row, before any filter; Receipts holds only the current
    /// page of the filtered and sorted result.
    /// </summary>
    private readonly List<ReceiptDisplayRow> _allReceipts = [];
    /// <summary>
    /// True only while UpdateSelection writes IsAllSelected, so that write is not taken as a click
    /// on the header checkbox.
    /// </summary>
    private bool _counting;

    public ReceiptsPageViewModel()
    {
        LoadReceipts();
        // Reloads after an undo or redo whose page name matches "Receipts".
        EnableDeferredUndoRefresh(p => p == "Receipts", LoadReceipts);
        Modals.ReceiptsChanged += OnReceiptsChanged;
        Modals.PropertyChanged += OnModalsPropertyChanged;
        // Not awaited; the usage text reaches this page later through OnModalsPropertyChanged.
        _ = Modals.RefreshUsageAsync();
    }

    public override void Cleanup()
    {
        base.Cleanup();
        // Modals is shared across the app, so without unhooking, its events would keep calling
        // into this page.
        Modals.ReceiptsChanged -= OnReceiptsChanged;
        Modals.PropertyChanged -= OnModalsPropertyChanged;
    }

    private void OnReceiptsChanged(object? sender, EventArgs e) => LoadReceipts();

    private void OnModalsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReceiptModalsViewModel.ScanUsageText))
            OnPropertyChanged(nameof(ScanUsageText));
    }

    private void LoadReceipts()
    {
        var data = App.CompanyManager.CompanyData;
        // With no company open the list is empty, every count is zero and the page is empty.
        var receipts = data?.Receipts ?? [];
        _allReceipts.Clear();
        // The counts come from the stored receipts, not from the filtered rows, so the stat cards
        // ignore search and filters.
        _allReceipts.AddRange(receipts.Select(r => new ReceiptDisplayRow
        {
            Id = r.Id, ReceiptFileName = r.FileName, Vendor = r.Supplier, Description = r.Description, Date = r.Date, Amount = r.Amount,
            FormattedAmount = CurrencyInfo.FormatAmount(r.Amount, CurrencyService.CurrentCurrencyCode), IsExpense = r.TransactionType == "Expense",
            IsAiGenerated = r.IsAiScanned, ImagePath = ReceiptFiles.FullPath(r)
        }));
        (TotalReceipts, ExpenseReceipts, RevenueReceipts, AiScannedReceipts) =
            (receipts.Count, receipts.Count(r => r.TransactionType == "Expense"), receipts.Count(r => r.TransactionType == "Revenue"), receipts.Count(r => r.IsAiScanned));
        FilterReceipts();
    }

    private void FilterReceipts()
    {
        // Both bounds are inclusive and cut to their date, and a null bound leaves that side open;
        // the "Revenue" filter keeps every row that is not an expense.
        var results = _allReceipts.Where(r => (FilterFrom == null || r.Date >= FilterFrom.Value.Date) && (FilterTo == null || r.Date <= FilterTo.Value.Date)
                                              && (FilterType == "All" || (FilterType == "Expense") == r.IsExpense)).ToList();
        results = SearchAndSort(results, SearchQuery, r => new[] { r.Vendor, r.Id, r.ReceiptFileName, r.Description }, SortColumn, SortDirection, new Dictionary<string, Func<ReceiptDisplayRow, object?>>
            {
                ["Id"] = r => r.Id, ["Supplier"] = r => r.Vendor, ["Date"] = r => r.Date, ["Type"] = r => r.IsExpense, ["Amount"] = r => r.Amount,
            }, r => r.Id);
        // The page changes which rows are shown, so the header checkbox is recomputed for the new
        // page.
        Receipts.ReplaceAll(Paginate(results, "receipt"));
        UpdateSelection();
    }

    /// <summary>
    /// Returns to page 1 so that a narrower result cannot leave the view on a page past its end.
    /// </summary>
    partial void OnSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        FilterReceipts();
    });

    [RelayCommand]
    private void OpenFilterModal() => IsFilterModalOpen = true;

    [RelayCommand]
    private void CloseFilterModal() => IsFilterModalOpen = false;

    [RelayCommand]
    private void ApplyFilters()
    {
        // For example, a From date plus type "Expense" with no To date gives 2.
        FilterCount = (FilterFrom != null ? 1 : 0) + (FilterTo != null ? 1 : 0) + (FilterType != "All" ? 1 : 0);
        IsFilterModalOpen = false;
        CurrentPage = 1;
        FilterReceipts();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        (FilterFrom, FilterTo, FilterType) = (null, null, "All");
        // Reusing ApplyFilters resets the count to 0, closes the modal and returns to page 1.
        ApplyFilters();
    }

    [RelayCommand]
    private void SwitchToGridView() => IsGridView = true;

    [RelayCommand]
    private void SwitchToListView() => IsGridView = false;

    /// <summary>A click on a row or card: outside selection mode it starts it; in it, it checks or unchecks the receipt.</summary>
    public void ToggleSelection(ReceiptDisplayRow row)
    {
        // Outside selection mode the clicked row is always checked; inside it, the row flips. So a
        // first click on an already checked row leaves it checked.
        row.IsSelected = !IsSelectionMode || !row.IsSelected;
        IsSelectionMode = true;
        UpdateSelection();
    }

    public void UpdateSelection()
    {
        // SelectedCount spans every row, while IsAllSelected looks at the shown page only. For
        // example, 3 rows checked on page 1 with an unchecked page 2 shown gives a count of 3 and
        // an unchecked header.
        SelectedCount = _allReceipts.Count(r => r.IsSelected);
        // Without this guard, unchecking one row would flip the header off, and that change would
        // uncheck the whole page.
        _counting = true;
        IsAllSelected = Receipts.Count > 0 && Receipts.All(r => r.IsSelected);
        _counting = false;
    }

    partial void OnIsAllSelectedChanged(bool value)
    {
        if (!_counting)
            SetSelected(Receipts, value);
    }

    /// <summary>
    /// Checks every row across all pages and filters, unlike the header checkbox, which covers only
    /// the shown page.
    /// </summary>
    [RelayCommand]
    private void SelectAll() => SetSelected(_allReceipts, true);

    [RelayCommand]
    private void ExitSelectionMode()
    {
        SetSelected(_allReceipts, false);
        IsSelectionMode = false;
    }

    private void SetSelected(IEnumerable<ReceiptDisplayRow> rows, bool selected)
    {
        foreach (var row in rows)
            row.IsSelected = selected;
        UpdateSelection();
    }

    /// <summary>
    /// Maps checked rows back to the stored Receipt objects by Id, in the company data's order; a
    /// row whose receipt is gone is dropped.
    /// </summary>
    private List<Receipt> Selected() =>
        App.CompanyManager.CompanyData?.Receipts.Where(r => _allReceipts.Any(x => x.IsSelected && x.Id == r.Id)).ToList() ?? [];

    [RelayCommand]
    private async Task DeleteSelected()
    {
        // Selection mode ends only if the count has dropped to zero by the time the delete
        // returns.
        await Modals.DeleteAsync(Selected().Select(r => r.Id).ToList());
        if (SelectedCount == 0)
            IsSelectionMode = false;
    }

    [RelayCommand]
    private async Task ExportSelected()
    {
        // A cancelled folder pick returns null, and nothing is written.
        if (await ReceiptFiles.PickFolderAsync("Export receipts".Translate()) is { } folder)
            ExportTo(folder);
    }

    /// <summary>Copies the selected receipts' files into a folder, with receipts.csv listing them.</summary>
    public void ExportTo(string folder)
    {
        var csv = new StringBuilder("Id,Date,Supplier,Type,Amount,File\n");
        foreach (var r in Selected())
        {
            // Prefixing the Id keeps two receipts with the same file name from overwriting each
            // other in the folder.
            var file = $"{r.Id}-{r.FileName}";
            // A receipt whose file is missing is still listed in the CSV, pointing at a file that
            // was not copied.
            if (File.Exists(ReceiptFiles.FullPath(r)))
                File.Copy(ReceiptFiles.FullPath(r), Path.Combine(folder, file), true);
            // Quotes in the supplier are doubled, as CSV requires; the amount uses the invariant
            // culture, so 12.5 is written with a point, not a comma.
            csv.AppendLine(string.Join(",", r.Id, r.Date.ToString("yyyy-MM-dd"), $"\"{r.Supplier.Replace("\"", "\"\"")}\"", r.TransactionType,
                r.Amount.ToString(CultureInfo.InvariantCulture), $"\"{file}\""));
        }
        // Written after all the copies, replacing any receipts.csv already in that folder.
        File.WriteAllText(Path.Combine(folder, "receipts.csv"), csv.ToString());
    }

    [RelayCommand]
    private async Task ScanReceipt()
    {
        if (await ReceiptFiles.PickReceiptAsync() is { } path)
            await Modals.ScanAsync(path);
    }

    /// <summary>
    /// Looks the stored receipt up by the row's Id; a null row, no company or an unknown Id gives
    /// null.
    /// </summary>
    private Receipt? Find(ReceiptDisplayRow? row) => row == null ? null : App.CompanyManager.CompanyData?.Receipts.FirstOrDefault(r => r.Id == row.Id);

    [RelayCommand]
    private void PreviewReceipt(ReceiptDisplayRow? row)
    {
        if (Find(row) is { } receipt)
            Modals.OpenPreview(receipt);
    }

    [RelayCommand]
    private async Task DownloadReceipt(ReceiptDisplayRow? row)
    {
        // Copies only when the stored file exists and a save target was chosen; an existing file
        // at the target is overwritten.
        if (Find(row) is { } receipt && File.Exists(ReceiptFiles.FullPath(receipt)) && await ReceiptFiles.PickSaveAsync(receipt.FileName) is { } target)
            File.Copy(ReceiptFiles.FullPath(receipt), target, true);
    }

    [RelayCommand]
    private void SwapAi(ReceiptDisplayRow? row)
    {
        if (row != null)
            Modals.Swap(row.Id);
    }

    [RelayCommand]
    private async Task RequestDeleteReceipt(ReceiptDisplayRow? row)
    {
        if (row != null)
            await Modals.DeleteAsync([row.Id]);
    }
}
