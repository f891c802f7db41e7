/*
 * Builds the Bank matching page from the company's bank lines and book records. Load pairs each
 * line with its matched record and a suggestion, collects the records that no line is matched to,
 * sets the stat cards and both calendars, and redraws both lists. Each list is filtered by its
 * BankMatchFilter from the shared BankMatchModalsViewModel, then searched, sorted and paged. The
 * bank line list uses the base class's sort and paging, while the missing list keeps its own.
 * Every change goes through the modals object, whose Changed event makes the page Load again;
 * EnableDeferredUndoRefresh is also given Load for the "Bank Matching" page name.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Core.Models.BankMatching;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Services;
using ZentaVia.Helpers;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.Utilities;

namespace ZentaVia.ViewModels;

/// <summary>One bank statement line as a row of the Bank lines table.</summary>
public class BankLineRow(BankStatementLine line, BookRecord? matched, BookRecord? suggestion)
{
    public BankStatementLine Line => line;
    public BookRecord? Suggestion => suggestion;
    public DateTime DateValue => line.Date;
    public string Date => DateFormatService.Format(line.Date);
    public string Description => line.Description;
    public decimal AmountValue => line.Amount;
    public string Amount => BankMatchingPageViewModel.Money(line.Amount);
    /// <summary>
    /// Amounts of zero or more use the success brush, and negative amounts use the primary text
    /// brush.
    /// </summary>
    public IBrush? AmountColor => Brush(line.Amount >= 0 ? "SuccessBrush" : "TextPrimaryBrush");
    /// <summary>
    /// A line flagged as a possible duplicate has its description drawn in the warning brush.
    /// </summary>
    public IBrush? DescriptionColor => Brush(line.IsPossibleDuplicate ? "WarningBrush" : "TextPrimaryBrush");

    /// <summary>
    /// Matched and Ignored come from the stored status. Any other status shows "Suggested" when a
    /// suggestion exists, else "Possible duplicate" when the line is flagged, else "Unmatched", so
    /// a suggestion wins over the duplicate flag. The text is translated, and the status filter
    /// compares against it.
    /// </summary>
    public string Status => (line.Status switch
    {
        BankLineStatus.Matched => "Matched",
        BankLineStatus.Ignored => "Ignored",
        _ => suggestion != null ? "Suggested" : line.IsPossibleDuplicate ? "Possible duplicate" : "Unmatched"
    }).Translate();

    /// <summary>The matched book entry, or the suggested one.</summary>
    public string Matched => (matched ?? suggestion) is { } r ? $"{r.Description} · {DateFormatService.Format(r.Date)} · {BankMatchingPageViewModel.Money(r.Amount)}" : "—";

    /// <summary>
    /// Accept depends only on a suggestion being present. Ignore needs Unmatched, Restore needs
    /// Ignored, and Unlink needs Matched.
    /// </summary>
    public bool CanAccept => suggestion != null;
    public bool CanIgnore => line.Status == BankLineStatus.Unmatched;
    public bool CanRestore => line.Status == BankLineStatus.Ignored;
    public bool CanUnlink => line.Status == BankLineStatus.Matched;

    /// <summary>
    /// Looks the key up in the application resources for the current theme. It returns null when
    /// there is no application, the key is missing, or the resource is not a brush.
    /// </summary>
    private static IBrush? Brush(string key) =>
        Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var brush) == true ? brush as IBrush : null;
}

/// <summary>
/// The Bank matching page: imported statement lines matched to the books' expenses, revenue and invoice payments,
/// with the stat cards, the "Missing from statement" list, and a list or calendar view of each.
/// Choosing a match and the filters are in <see cref="BankMatchModalsViewModel"/>.
/// </summary>
public partial class BankMatchingPageViewModel : SortablePageViewModelBase
{
    /// <summary>
    /// The defaults dictionary is empty, so this page declares no column defaults of its own.
    /// </summary>
    private static readonly ColumnVisibilityDefaults ColumnDefaults = new("BankMatching", new Dictionary<string, bool>());

    protected override ColumnVisibilityDefaults ColumnVisibility => ColumnDefaults;

    /// <summary>
    /// A sort or page change in the base class redraws only the bank line list; the missing list
    /// has its own sort and paging below.
    /// </summary>
    protected override void OnSortOrPageChanged() => ShowBankLines();

    public BankLinesTableColumnWidths BankLinesColumnWidths => App.BankLinesColumnWidths;

    public MissingRecordsTableColumnWidths MissingColumnWidths => App.MissingRecordsColumnWidths;

    /// <summary>
    /// The modals object is the shared App instance, so both filters outlive this page.
    /// </summary>
    private static BankMatchModalsViewModel Modals => App.BankMatchModalsViewModel;

    [ObservableProperty] private bool _hasStatement;
    [ObservableProperty] private string _matchedCountText = "0";
    [ObservableProperty] private string _differenceText = "";
    [ObservableProperty] private string _unmatchedBankCountText = "0";
    [ObservableProperty] private string _unmatchedBookCountText = "0";

    /// <summary>
    /// Tab index 0 is Bank lines and 1 is Missing from statement. The attribute raises changes for
    /// both flags when the index changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBankLinesTab), nameof(IsMissingTab))] private int _selectedTabIndex;
    public bool IsBankLinesTab => SelectedTabIndex == 0;
    public bool IsMissingTab => SelectedTabIndex == 1;

    [ObservableProperty] private bool _isBankLinesCalendarView;
    [ObservableProperty] private bool _isMissingCalendarView;
    [ObservableProperty] private string? _bankLinesSearchQuery;
    [ObservableProperty] private string? _missingSearchQuery;
    [ObservableProperty] private int _bankLinesFilterCount;
    [ObservableProperty] private int _missingFilterCount;

    /// <summary>
    /// From here, the sort and paging state belongs to the missing list alone, kept apart from the
    /// base class state that the bank line list uses. The page size starts at 10.
    /// </summary>
    [ObservableProperty] private string? _missingSortColumn;
    [ObservableProperty] private SortDirection _missingSortDirection;
    [ObservableProperty] private int _missingCurrentPage = 1;
    [ObservableProperty] private int _missingPageSize = 10;
    [ObservableProperty] private int _missingTotalPages = 1;
    [ObservableProperty] private string _missingPaginationText = "";

    public BatchObservableCollection<BankLineRow> BankLines { get; } = new();
    public BatchObservableCollection<BookRecordRef> MissingRecords { get; } = new();
    public MonthCalendarViewModel BankLinesCalendar { get; } = new();
    public MonthCalendarViewModel MissingCalendar { get; } = new();

    public IRelayCommand<string?> SortByCommand => SortCommand;

    /// <summary>
    /// All the rows before filtering, rebuilt by Load and read by ShowBankLines.
    /// </summary>
    private List<BankLineRow> _rows = [];
    /// <summary>
    /// Book records that no line holds as its MatchedRecordId. The missing list and the choose
    /// modal draw on it.
    /// </summary>
    private List<BookRecord> _missing = [];

    public BankMatchingPageViewModel()
    {
        // The first Load runs before the page subscribes, so the lists are filled even if no
        // change ever comes.
        Load();
        EnableDeferredUndoRefresh(p => p == "Bank Matching", Load);
        // The modals object is app-wide, so Cleanup must unsubscribe, or that object would keep
        // this page alive and reloading.
        Modals.Changed += OnChanged;
    }

    public override void Cleanup()
    {
        base.Cleanup();
        Modals.Changed -= OnChanged;
    }

    private void OnChanged(object? sender, EventArgs e) => Load();

    /// <summary>
    /// Formats every amount on the page in the app's current currency code.
    /// </summary>
    public static string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, CurrencyService.CurrentCurrencyCode);

    /// <summary>Reads the lines and the book records again, suggests matches, and sets the figures.</summary>
    public void Load()
    {
        var data = App.CompanyManager.CompanyData;
        // With no company, both lists are empty and the page shows zero counts.
        var lines = data?.BankLines ?? [];
        var records = data == null ? [] : BankMatcher.BookRecords(data);
        var suggestions = BankMatcher.Suggest(lines, records);
        // The matched record is looked up by Id; an Id not found among the records gives a null
        // match. A line with no suggestion gets null from GetValueOrDefault.
        _rows = lines.Select(l => new BankLineRow(l, records.FirstOrDefault(r => r.Id == l.MatchedRecordId), suggestions.GetValueOrDefault(l))).ToList();
        // A record is missing when no line holds its Id. With no lines, All is true for every
        // record, so every record is listed.
        _missing = records.Where(r => lines.All(l => l.MatchedRecordId != r.Id)).ToList();

        HasStatement = lines.Count > 0;
        // The counts use the stored status. The unmatched count therefore includes lines that the
        // table shows as Suggested or Possible duplicate, since those are only display statuses.
        MatchedCountText = lines.Count(l => l.Status == BankLineStatus.Matched).ToString();
        DifferenceText = Money(BankMatcher.Difference(lines, records));
        UnmatchedBankCountText = lines.Count(l => l.Status == BankLineStatus.Unmatched).ToString();
        UnmatchedBookCountText = _missing.Count.ToString();
        // Ignored lines are left out of the bank calendar, so a month with only ignored lines
        // shows grey.
        BankLinesCalendar.SetItems(lines.Where(l => l.Status != BankLineStatus.Ignored).Select(l => (l.Date, l.Status == BankLineStatus.Matched)));
        // In the missing calendar, a record counts as matched when it is not in _missing.
        MissingCalendar.SetItems(records.Select(r => (r.Date, !_missing.Contains(r))));
        ShowBankLines();
        ShowMissing();
    }

    private void ShowBankLines()
    {
        // The filter is given the row's display status, so Suggested and Possible duplicate can be
        // filtered even though they are never stored.
        var rows = _rows.Where(r => Modals.BankLineFilter.Matches(r.DateValue, r.Status)).ToList();
        BankLinesFilterCount = Modals.BankLineFilter.Count;
        // The search covers the description, the formatted amount and the matched text. Date and
        // amount sort by DateValue and AmountValue, not by their display strings.
        rows = SearchAndSort(rows, BankLinesSearchQuery, r => new[] { r.Description, r.Amount, r.Matched }, SortColumn, SortDirection, new Dictionary<string, Func<BankLineRow, object?>>
            {
                ["Date"] = r => r.DateValue, ["Description"] = r => r.Description, ["Amount"] = r => r.AmountValue, ["Status"] = r => r.Status,
            }, r => r.DateValue);
        BankLines.ReplaceAll(Paginate(rows, "bank line"));
    }

    private void ShowMissing()
    {
        // Book records have no status, so null is passed; the test passes only while
        // MissingFilter.Status is null.
        var records = _missing.Where(r => Modals.MissingFilter.Matches(r.Date, null)).ToList();
        MissingFilterCount = Modals.MissingFilter.Count;
        records = SearchAndSort(records, MissingSearchQuery, r => new[] { r.Description, Money(r.Amount) }, MissingSortColumn, MissingSortDirection, new Dictionary<string, Func<BookRecord, object?>>
            {
                ["Date"] = r => r.Date, ["Description"] = r => r.Description, ["Amount"] = r => r.Amount,
            }, r => r.Date);
        // Ceiling division: 23 records at 10 per page gives (23 + 9) / 10 = 3 pages. No records
        // gives 0, which Math.Max raises to 1.
        MissingTotalPages = Math.Max(1, (records.Count + MissingPageSize - 1) / MissingPageSize);
        // When filtering shrinks the list, this lowers the page. The change handler then runs
        // ShowMissing again from inside this call; that nested run finds the page in range and
        // stops.
        MissingCurrentPage = Math.Min(MissingCurrentPage, MissingTotalPages);
        // For page 3 of 23 records at 10 per page, start is 20 and the text reads "Showing 21-23
        // of 23 records".
        var start = (MissingCurrentPage - 1) * MissingPageSize;
        MissingPaginationText = records.Count == 0 ? "No records".Translate()
            : "Showing {0}-{1} of {2} records".TranslateFormat(start + 1, Math.Min(start + MissingPageSize, records.Count), records.Count);
        MissingRecords.ReplaceAll(records.Skip(start).Take(MissingPageSize).Select(r => new BookRecordRef(r)));
    }

    /// <summary>
    /// The search is debounced, and it goes back to page 1 so that fewer results cannot leave the
    /// page past the end.
    /// </summary>
    partial void OnBankLinesSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        CurrentPage = 1;
        ShowBankLines();
    });

    partial void OnMissingSearchQueryChanged(string? value) => DebounceSearch(() =>
    {
        MissingCurrentPage = 1;
        ShowMissing();
    });

    partial void OnMissingCurrentPageChanged(int value) => ShowMissing();

    /// <summary>
    /// Resetting to page 1 only triggers a redraw when the page was not already 1, so ShowMissing
    /// is called explicitly as well.
    /// </summary>
    partial void OnMissingPageSizeChanged(int value)
    {
        MissingCurrentPage = 1;
        ShowMissing();
    }

    /// <summary>
    /// NextSort gives the next column and direction from the current ones.
    /// </summary>
    [RelayCommand]
    private void SortMissingBy(string? column)
    {
        (MissingSortColumn, MissingSortDirection) = NextSort(column, MissingSortColumn, MissingSortDirection);
        ShowMissing();
    }

    [RelayCommand]
    private void GoToMissingPage(PageNumberItem? page)
    {
        // Setting the page redraws the list through OnMissingCurrentPageChanged.
        if (page != null)
            MissingCurrentPage = page.Number;
    }

    /// <summary>
    /// Previous and next stay within 1 to MissingTotalPages.
    /// </summary>
    [RelayCommand]
    private void GoToPreviousMissingPage() => MissingCurrentPage = Math.Max(1, MissingCurrentPage - 1);

    [RelayCommand]
    private void GoToNextMissingPage() => MissingCurrentPage = Math.Min(MissingTotalPages, MissingCurrentPage + 1);

    [RelayCommand]
    private void ShowBankLinesList() => IsBankLinesCalendarView = false;

    [RelayCommand]
    private void ShowBankLinesCalendar() => IsBankLinesCalendarView = true;

    [RelayCommand]
    private void ShowMissingList() => IsMissingCalendarView = false;

    [RelayCommand]
    private void ShowMissingCalendar() => IsMissingCalendarView = true;

    [RelayCommand]
    private void OpenBankLinesFilter() => Modals.OpenFilter(Modals.BankLineFilter);

    [RelayCommand]
    private void OpenMissingFilter() => Modals.OpenFilter(Modals.MissingFilter);

    [RelayCommand]
    private void ClearBankLinesFilters() => Modals.ClearFilter(Modals.BankLineFilter);

    [RelayCommand]
    private void ClearMissingFilters() => Modals.ClearFilter(Modals.MissingFilter);

    [RelayCommand]
    private async Task ImportStatement()
    {
        // Only a desktop lifetime has a main window with a storage provider; without one, the
        // import does nothing.
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is null)
            return;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import bank statement".Translate(),
            FileTypeFilter = [new FilePickerFileType("CSV, Excel, PDF") { Patterns = ["*.csv", "*.xlsx", "*.pdf"] }]
        });
        // Only the first chosen file is imported, and only when it has a local path.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            Modals.Import(path);
    }

    [RelayCommand]
    private void AcceptCandidate(BankLineRow? row)
    {
        // Accepting stores the row's suggestion as the match, as one undoable change.
        if (row?.Suggestion != null)
            Modals.SetStatus(row.Line, BankLineStatus.Matched, row.Suggestion.Id, "Accept match");
    }

    [RelayCommand]
    private void ShowCandidateMatches(BankLineRow? row)
    {
        // Candidates come from all of _missing, before the missing list's filter and search, so
        // records already matched to another line are never offered.
        if (row != null)
            Modals.OpenChooseModal(row.Line, _missing);
    }

    [RelayCommand]
    private void IgnoreLine(BankLineRow? row)
    {
        // Ignore, Restore and Unlink all clear the matched record Id; Restore and Unlink both
        // return the line to Unmatched.
        if (row != null)
            Modals.SetStatus(row.Line, BankLineStatus.Ignored, null, "Ignore line");
    }

    [RelayCommand]
    private void RestoreLine(BankLineRow? row)
    {
        if (row != null)
            Modals.SetStatus(row.Line, BankLineStatus.Unmatched, null, "Restore line");
    }

    [RelayCommand]
    private void Unlink(BankLineRow? row)
    {
        if (row != null)
            Modals.SetStatus(row.Line, BankLineStatus.Unmatched, null, "Unlink match");
    }
}

/// <summary>A month of the calendar view: its name, how much is matched, and the colour that says so.</summary>
public record MonthCell(string Name, string Summary, string BrushKey);

/// <summary>
/// The calendar view of a list: the twelve months of a year, green when every item is matched, amber when some
/// are, red when none are, and grey with no items.
/// </summary>
public partial class MonthCalendarViewModel : ObservableObject
{
    /// <summary>
    /// Each item is a date and whether it counts as matched. SetItems replaces the whole list.
    /// </summary>
    private List<(DateTime Date, bool Matched)> _items = [];

    /// <summary>
    /// Starts at the current year. Changing the year rebuilds the twelve cells.
    /// </summary>
    [ObservableProperty] private int _year = DateTime.Today.Year;
    [ObservableProperty] private IReadOnlyList<MonthCell> _months = [];

    public void SetItems(IEnumerable<(DateTime Date, bool Matched)> items)
    {
        _items = items.ToList();
        Build();
    }

    partial void OnYearChanged(int value) => Build();

    [RelayCommand]
    private void PreviousYear() => Year--;

    [RelayCommand]
    private void NextYear() => Year++;

    /// <summary>
    /// Builds one cell for each month of Year from the items dated in that month. For example, 3 of
    /// 5 matched gives the warning brush, 5 of 5 the success brush, 0 of 5 the error brush, and no
    /// items a grey cell with no summary.
    /// </summary>
    private void Build() => Months = Enumerable.Range(1, 12).Select(month =>
    {
        var items = _items.Where(i => i.Date.Year == Year && i.Date.Month == month).ToList();
        var matched = items.Count(i => i.Matched);
        // Month names use the invariant culture, so they are English whatever the current culture.
        return new MonthCell(new DateTime(Year, month, 1).ToString("MMMM", System.Globalization.CultureInfo.InvariantCulture),
            items.Count == 0 ? "" : "{0} of {1} matched".TranslateFormat(matched, items.Count),
            items.Count == 0 ? "SurfaceAltBrush" : matched == items.Count ? "SuccessLightBrush" : matched == 0 ? "ErrorLightBrush" : "WarningLightBrush");
    }).ToList();
}
