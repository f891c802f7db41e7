/*
 * Keeps the state of the Bank matching modals and applies every change to the company's bank lines
 * through RecordChange, so each one can be undone. Each recorded change raises Changed, and so
 * does applying or clearing a filter; the page reloads on that event. Import reads a statement,
 * numbers the new lines after the current count and flags duplicates before adding them.
 * OpenChooseModal keeps the line in _choosing for the Choose command. OpenFilter copies a
 * BankMatchFilter's fields into the modal and keeps the filter in _filter, and ApplyFilter writes
 * the fields back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.BankMatching;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>The filter of one Bank matching list: a date range and, for bank lines, a status.</summary>
public class BankMatchFilter
{
    public DateTimeOffset? From { get; set; }
    public DateTimeOffset? To { get; set; }
    public string? Status { get; set; }

    /// <summary>
    /// Counts the parts of the filter that are set, from 0 to 3; for example, a From date plus a
    /// status gives 2. The page shows this number as its filter count.
    /// </summary>
    public int Count => (From != null ? 1 : 0) + (To != null ? 1 : 0) + (Status != null ? 1 : 0);

    /// <summary>
    /// A null bound or a null Status matches anything. The bounds are cut to their date part, so a
    /// To of 5 March admits 5 March at midnight but not a later time that day. Status must equal
    /// the text exactly, and ApplyFilter stores translated text to compare with the rows'
    /// translated Status.
    /// </summary>
    public bool Matches(DateTime date, string? status) =>
        (From == null || date >= From.Value.Date) && (To == null || date <= To.Value.Date) && (Status == null || status == Status);
}

/// <summary>A book record offered in the "Choose a match" list.</summary>
public record MatchCandidate(BookRecord Record)
{
    public string Text => $"{Record.Description} · {DateFormatService.Format(Record.Date)}";
    public string AmountText => BankMatchingPageViewModel.Money(Record.Amount);
}

/// <summary>
/// The Bank matching modals and changes: importing a statement, choosing a match by hand, the filters, and every
/// change of a line's status, each undoable. Raises <see cref="Changed"/> after each.
/// </summary>
public partial class BankMatchModalsViewModel : ViewModelBase
{
    /// <summary>
    /// "All" means no status filter: OpenFilter shows it for a null Status, and ApplyFilter stores
    /// null for it. The other choices are stored translated.
    /// </summary>
    public IReadOnlyList<string> Statuses { get; } = ["All", "Matched", "Suggested", "Unmatched", "Ignored", "Possible duplicate"];

    /// <summary>
    /// This filter and the next last as long as this shared object does, so a page built again
    /// still finds them set.
    /// </summary>
    public BankMatchFilter BankLineFilter { get; } = new();
    public BankMatchFilter MissingFilter { get; } = new();

    [ObservableProperty] private bool _isChooseModalOpen;
    [ObservableProperty] private string _chooseTitle = "";
    [ObservableProperty] private IReadOnlyList<MatchCandidate> _candidates = [];

    [ObservableProperty] private bool _isFilterModalOpen;
    [ObservableProperty] private bool _isStatusFilterShown;
    [ObservableProperty] private DateTimeOffset? _filterFrom;
    [ObservableProperty] private DateTimeOffset? _filterTo;
    [ObservableProperty] private string _filterStatus = "All";

    [ObservableProperty] private bool _isImportErrorOpen;
    [ObservableProperty] private string _importError = "";

    /// <summary>
    /// The line that the open choose modal picks a match for; Choose reads it.
    /// </summary>
    private BankStatementLine? _choosing;
    /// <summary>
    /// The filter that the open filter modal edits; ApplyFilter writes the modal's fields into it.
    /// </summary>
    private BankMatchFilter? _filter;

    public event EventHandler? Changed;

    private static CompanyData? Data => App.CompanyManager.CompanyData;

    /// <summary>Adds the statement's lines; a line already imported is kept and flagged as a possible duplicate.</summary>
    public void Import(string path)
    {
        // With no company open, the import does nothing and shows no error.
        if (Data is not { } data)
            return;
        try
        {
            var lines = BankStatementImporter.Read(path);
            // Numbering continues from the current line count: with 12 lines stored, the new lines
            // become BNK-0013, BNK-0014 and so on. The format pads to four digits.
            var number = data.BankLines.Count;
            foreach (var line in lines)
            {
                line.Id = $"BNK-{++number:0000}";
                // Each new line is checked only against the lines stored before this import,
                // because AddRange runs after the loop; lines within the same file are not
                // compared with each other.
                line.IsPossibleDuplicate = BankMatcher.IsDuplicate(line, data.BankLines);
            }
            data.BankLines.AddRange(lines);
            // The lines are added before the change is recorded. Undo removes exactly these line
            // objects, and redo adds the same objects back, so their Ids and duplicate flags
            // survive.
            Record("Import bank statement", () => data.BankLines.RemoveAll(lines.Contains), () => data.BankLines.AddRange(lines));
        }
        catch (Exception ex)
        {
            // A failure in reading or adding is logged, and its message is shown in the import
            // error modal.
            App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "BankMatching.Import");
            ImportError = "Unable to import {0}: {1}".TranslateFormat(Path.GetFileName(path), ex.Message);
            IsImportErrorOpen = true;
        }
    }

    /// <summary>Sets a line's status and match, undoably.</summary>
    public void SetStatus(BankStatementLine line, BankLineStatus status, string? recordId, string description)
    {
        // Both old values are captured before they are overwritten, so undo restores the status
        // and the matched record together.
        var (oldStatus, oldRecord) = (line.Status, line.MatchedRecordId);
        (line.Status, line.MatchedRecordId) = (status, recordId);
        // The description is translated here, so the undo label is in the current language.
        Record(description.Translate(), () => (line.Status, line.MatchedRecordId) = (oldStatus, oldRecord), () => (line.Status, line.MatchedRecordId) = (status, recordId));
    }

    /// <summary>Offers the free records of the same direction (money in or out), closest in amount, then in date.</summary>
    public void OpenChooseModal(BankStatementLine line, IEnumerable<BookRecord> freeRecords)
    {
        _choosing = line;
        ChooseTitle = "Choose a match for {0} ({1})".TranslateFormat(line.Description, BankMatchingPageViewModel.Money(line.Amount));
        // Only records with the same sign are offered, and a zero line only gets zero records.
        // Candidates are ordered by the gap in amount, then by days apart. For a line of -50 on 10
        // Jan, the order is -49 on 20 Jan (gap 1), then -48 on 9 Jan (gap 2, 1 day), then -48 on 1
        // Jan (gap 2, 9 days).
        Candidates = freeRecords.Where(r => Math.Sign(r.Amount) == Math.Sign(line.Amount))
            .OrderBy(r => Math.Abs(r.Amount - line.Amount)).ThenBy(r => Math.Abs((r.Date - line.Date).TotalDays))
            .Select(r => new MatchCandidate(r)).ToList();
        IsChooseModalOpen = true;
    }

    [RelayCommand]
    private void Choose(MatchCandidate? candidate)
    {
        // With no candidate, the modal closes without a change.
        if (_choosing != null && candidate != null)
            SetStatus(_choosing, BankLineStatus.Matched, candidate.Record.Id, "Choose match");
        IsChooseModalOpen = false;
    }

    [RelayCommand]
    private void CloseChoose() => IsChooseModalOpen = false;

    public void OpenFilter(BankMatchFilter filter)
    {
        _filter = filter;
        // The status choice is shown only for the bank line filter, because missing book records
        // have no status.
        IsStatusFilterShown = filter == BankLineFilter;
        (FilterFrom, FilterTo, FilterStatus) = (filter.From, filter.To, filter.Status ?? "All");
        IsFilterModalOpen = true;
    }

    [RelayCommand]
    private void ApplyFilter()
    {
        // "All" is stored as null. Any other choice is translated, because Matches compares it
        // with the row's translated Status text.
        if (_filter != null)
            (_filter.From, _filter.To, _filter.Status) = (FilterFrom, FilterTo, FilterStatus == "All" ? null : FilterStatus.Translate());
        IsFilterModalOpen = false;
        // Filter changes are not recorded for undo, so Changed is raised here to make the page
        // reload.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void ClearFilter(BankMatchFilter filter)
    {
        (filter.From, filter.To, filter.Status) = (null, null, null);
        // Clearing a filter is not undoable either; raising Changed redraws the lists without the
        // filter.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CloseFilter() => IsFilterModalOpen = false;

    [RelayCommand]
    private void CloseImportError() => IsImportErrorOpen = false;

    /// <summary>
    /// Passes a callback that raises Changed to RecordChange as its last argument.
    /// </summary>
    private void Record(string description, Action undo, Action redo) =>
        RecordChange(description, undo, redo, () => Changed?.Invoke(this, EventArgs.Empty));
}
