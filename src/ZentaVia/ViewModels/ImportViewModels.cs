/*
 * Runs spreadsheet import from file choice to written records. StartSpreadsheetImportAsync shows
 * the prompt and the picker, while the QuickBooks modal gathers exports from drops, pickers,
 * folders and zip files. Both end in ImportMappingDialogViewModel.Open, which reads and analyses
 * every sheet and wraps each importable one in a SheetAnalysisViewModel. ImportAsync then writes
 * the included sheets through one ImportWriter, fetching AI-tier rows from the AI service first,
 * and records all the writes as a single undoable change. The prompt hands back its answer through
 * a TaskCompletionSource, so callers await ShowAsync and then read IsOptionChecked.
 */
using System.Collections.ObjectModel;
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Core.Services.Import;
using ZentaVia.Localization;

namespace ZentaVia.ViewModels;

/// <summary>One source column placed on a field, as the sheet card lists it.</summary>
public record ColumnMappingViewModel(string SourceColumn, string TargetField, string Confidence)
{
    /// <summary>
    /// The confidence text is matched exactly, so any other string leaves all three flags false.
    /// </summary>
    public bool IsHighConfidence => Confidence == "High";
    public bool IsMediumConfidence => Confidence == "Medium";
    public bool IsLowConfidence => Confidence == "Low";
    public string ConfidenceText => Confidence.Translate();
}

/// <summary>A sheet that cannot be imported, and why.</summary>
public record UnsupportedSheetViewModel(string SheetName, string Reason)
{
    public string Display => $"{SheetName}: {Reason.Translate()}";
}

/// <summary>One analysed sheet of the import dialog: where it goes, how, and whether it is included.</summary>
public partial class SheetAnalysisViewModel(SheetAnalysis analysis) : ObservableObject
{
    /// <summary>
    /// Every sheet starts included, and the user unticks the ones to skip.
    /// </summary>
    [ObservableProperty] private bool _isIncluded = true;
    [ObservableProperty] private bool _isExpanded;

    public SheetAnalysis Analysis => analysis;
    public string SheetName => analysis.SheetName;
    /// <summary>
    /// Target is taken as set, because Open wraps only sheets whose tier is not Unsupported.
    /// </summary>
    public string TargetName => analysis.Target!.Name.Translate();
    public string SourceLabel => IsLlmTier ? "AI row processing".Translate() : "Direct mapping".Translate();
    public int MappedColumnCount => analysis.Mappings.Count;
    public bool IsLlmTier => analysis.Tier == ImportTier.Ai;
    public string TierLabel => IsLlmTier ? "AI Processing".Translate() : "Direct Mapping".Translate();
    public bool IsHighConfidence => analysis.Confidence == "High";
    public bool IsMediumConfidence => analysis.Confidence == "Medium";
    public bool IsLowConfidence => analysis.Confidence == "Low";
    public string ConfidenceLabel => "{0} confidence".TranslateFormat(analysis.Confidence.Translate());
    /// <summary>
    /// Built once when the view model is made. The other members read the analysis on every access.
    /// </summary>
    public IReadOnlyList<ColumnMappingViewModel> ColumnMappings { get; } = analysis.Mappings.Select(m => new ColumnMappingViewModel(m.SourceColumn, m.TargetField, m.Confidence)).ToList();
    public string LlmReason => analysis.Reason.Translate();
    public bool HasUnmappedColumns => analysis.UnmappedColumns.Count > 0;
    public IReadOnlyList<string> UnmappedColumns => analysis.UnmappedColumns;
    public bool HasMissingColumns => analysis.MissingFields.Count > 0;
    public IReadOnlyList<string> MissingColumns => analysis.MissingFields;
}

/// <summary>
/// The import analysis dialog: the sheets of the chosen files, each classified to a kind of record and mapped
/// directly or sent to the AI tier; the included sheets are written into the company data as one undoable change.
/// </summary>
public partial class ImportMappingDialogViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _fileName = "";
    [ObservableProperty] private int _sheetCount;
    [ObservableProperty] private int _totalRows;
    [ObservableProperty] private int _directMappingCount;
    [ObservableProperty] private int _aiProcessingCount;
    [ObservableProperty] private IReadOnlyList<SheetAnalysisViewModel> _sheets = [];
    [ObservableProperty] private IReadOnlyList<UnsupportedSheetViewModel> _unsupportedSheets = [];
    [ObservableProperty] private string _footerMessage = "";
    [ObservableProperty] private bool _dontOverwriteExisting;
    [ObservableProperty] private bool _showActions = true;
    [ObservableProperty] private string _primaryButtonText = "";

    /// <summary>Raised after the import wrote into the company data (and after its undo and redo).</summary>
    public event EventHandler? Imported;

    public string AiBadgeText => "AI assisted".Translate();
    public bool ShowAiBadge => AiProcessingCount > 0;
    public bool HasUnsupportedSheets => UnsupportedSheets.Count > 0;

    /// <summary>
    /// ShowAiBadge and HasUnsupportedSheets are computed properties, so the stored values they
    /// depend on raise them when they change.
    /// </summary>
    partial void OnAiProcessingCountChanged(int value) => OnPropertyChanged(nameof(ShowAiBadge));

    partial void OnUnsupportedSheetsChanged(IReadOnlyList<UnsupportedSheetViewModel> value) => OnPropertyChanged(nameof(HasUnsupportedSheets));

    /// <summary>Reads and analyses the files and shows what they hold; a file that cannot be read is listed as not importable.</summary>
    public void Open(IReadOnlyList<string> paths)
    {
        var analyses = new List<SheetAnalysis>();
        foreach (var path in paths)
        {
            try
            {
                // Every sheet of a readable file is analysed. A read failure stops only that file,
                // which then appears as one non-importable entry under its file name.
                analyses.AddRange(SpreadsheetAnalyzer.Read(path).Select(SpreadsheetAnalyzer.Analyze));
            }
            catch (Exception ex)
            {
                App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "Import.Read");
                analyses.Add(new SheetAnalysis { SheetName = Path.GetFileName(path), Tier = ImportTier.Unsupported, Reason = "The file could not be read." });
            }
        }
        FileName = string.Join(", ", paths.Select(Path.GetFileName));
        // Unsupported sheets are listed apart with their reasons, and only the rest can be
        // included.
        Sheets = analyses.Where(a => a.Tier != ImportTier.Unsupported).Select(a => new SheetAnalysisViewModel(a)).ToList();
        UnsupportedSheets = analyses.Where(a => a.Tier == ImportTier.Unsupported).Select(a => new UnsupportedSheetViewModel(a.SheetName, a.Reason)).ToList();
        // SheetCount and TotalRows count the unsupported entries as well as the importable sheets.
        SheetCount = analyses.Count;
        TotalRows = analyses.Sum(a => a.Rows.Count);
        DirectMappingCount = Sheets.Count(s => !s.IsLlmTier);
        AiProcessingCount = Sheets.Count(s => s.IsLlmTier);
        // With nothing importable, the action row is hidden and the primary button becomes Close.
        FooterMessage = Sheets.Count == 0 ? "Nothing in these files can be imported.".Translate() : "Untick the sheets you do not want to import.".Translate();
        ShowActions = Sheets.Count > 0;
        PrimaryButtonText = ShowActions ? "Import".Translate() : "Close".Translate();
        // The overwrite option is reset on every open. StartSpreadsheetImportAsync sets it
        // afterwards from the prompt.
        DontOverwriteExisting = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task Primary()
    {
        // After an import, or when nothing can be imported, the primary button only closes the
        // dialog.
        if (!ShowActions)
        {
            IsOpen = false;
            return;
        }
        await ImportAsync();
    }

    /// <summary>Writes the included sheets; the AI tier's rows come back from the AI service first.</summary>
    public async Task ImportAsync()
    {
        if (App.CompanyManager.CompanyData is not { } data)
            return;
        // A single writer serves every sheet, so its counts and its change list cover the whole
        // import.
        var writer = new ImportWriter(data, DontOverwriteExisting);
        var failed = new List<string>();
        // Unticked sheets are skipped entirely.
        foreach (var sheet in Sheets.Where(s => s.IsIncluded))
        {
            try
            {
                // AI-tier sheets get their rows from ImportAiClient. Direct sheets use the
                // analysis's own column mapping.
                var rows = sheet.IsLlmTier ? await ImportAiClient.MapRowsAsync(sheet.Analysis) : sheet.Analysis.MappedRows();
                writer.Write(sheet.Analysis.Target!.Name, rows);
            }
            catch (Exception ex)
            {
                // A failing sheet is logged and named in the footer with its message, and the loop
                // moves on. Sheets written before or after it stay written.
                App.ErrorLogger.LogError(ex, ErrorCategory.Network, "Import.AiTier");
                failed.Add($"{sheet.SheetName} ({ex.Message.Translate()})");
            }
        }
        var changes = writer.Changes.ToList();
        // All the writes become one undo step. Undo walks the changes last-first, so each is
        // reverted against the state the later ones left, and redo replays them in order. The last
        // delegate raises Imported.
        RecordChange("Import {0}".TranslateFormat(FileName), () => changes.AsEnumerable().Reverse().ToList().ForEach(c => c.Undo()),
            () => changes.ForEach(c => c.Redo()), () => Imported?.Invoke(this, EventArgs.Empty));
        // Example: 12 added, 3 replaced and 1 skipped, with one failed sheet, gives the counts
        // sentence followed by a "Not imported" list naming that sheet.
        FooterMessage = "Imported {0} new and {1} replaced records; {2} skipped.".TranslateFormat(writer.Added, writer.Replaced, writer.Skipped)
            + (failed.Count > 0 ? " " + "Not imported: {0}".TranslateFormat(string.Join(", ", failed)) : "");
        // The dialog stays open to show the result, and its primary button now only closes it.
        ShowActions = false;
        PrimaryButtonText = "Close".Translate();
    }

    /// <summary>The Import entry: the before-you-import prompt, the file picker, then the analysis.</summary>
    public async Task StartSpreadsheetImportAsync()
    {
        // A cancelled prompt stops here, before any file is picked.
        if (!await App.ImportFilePromptModalViewModel.ShowAsync("Import a spreadsheet".Translate(), "Before you import".Translate(),
                ["Excel (.xlsx) and CSV files can be imported.".Translate(), "Each sheet is matched to customers, suppliers, employees, products, invoices, revenue or expenses.".Translate(),
                 "You can untick sheets before anything is written.".Translate()],
                "Don't overwrite existing records".Translate(), "Choose file".Translate()))
            return;
        // Only one file can be picked here; the QuickBooks modal is where several files are taken
        // at once.
        var paths = await PickFilesAsync("Import a spreadsheet".Translate(), allowMultiple: false);
        if (paths.Count == 0)
            return;
        Open(paths);
        // This is read after Open, because Open resets DontOverwriteExisting to false.
        DontOverwriteExisting = App.ImportFilePromptModalViewModel.IsOptionChecked;
    }

    /// <summary>Local paths of the spreadsheets the user picks in the system file picker.</summary>
    public static async Task<IReadOnlyList<string>> PickFilesAsync(string title, bool allowMultiple, params string[] extraPatterns)
    {
        // Without a desktop lifetime or a main window there is no picker, and an empty list comes
        // back.
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (storage is null)
            return [];
        // The filter turns each analyser extension into a pattern such as *.csv, then adds any
        // extra patterns the caller passes, such as *.zip.
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = allowMultiple,
            FileTypeFilter = [new FilePickerFileType("Spreadsheets".Translate()) { Patterns = [.. SpreadsheetAnalyzer.Extensions.Select(e => "*" + e), .. extraPatterns] }]
        });
        // Picked items that have no local file path are dropped.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }
}

/// <summary>The "before you import" prompt: points to read, an option, Confirm or Cancel.</summary>
public partial class ImportFilePromptModalViewModel : ObservableObject
{
    /// <summary>
    /// Holds the answer of the prompt now showing. It is null before the first ShowAsync.
    /// </summary>
    private TaskCompletionSource<bool>? _answer;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private IReadOnlyList<string> _items = [];
    [ObservableProperty] private string _optionText = "";
    [ObservableProperty] private bool _isOptionChecked;
    [ObservableProperty] private string _confirmButtonText = "";

    public Task<bool> ShowAsync(string title, string subtitle, IReadOnlyList<string> items, string optionText, string confirmText)
    {
        // A prompt still waiting is answered false first, so its caller resumes instead of waiting
        // forever.
        _answer?.TrySetResult(false);
        (Title, Subtitle, Items, OptionText, ConfirmButtonText, IsOptionChecked) = (title, subtitle, items, optionText, confirmText, false);
        _answer = new TaskCompletionSource<bool>();
        IsOpen = true;
        return _answer.Task;
    }

    [RelayCommand]
    private void Confirm() => Answer(true);

    [RelayCommand]
    private void Cancel() => Answer(false);

    private void Answer(bool result)
    {
        IsOpen = false;
        // TrySetResult makes any second answer to the same prompt do nothing.
        _answer?.TrySetResult(result);
    }
}

/// <summary>A QuickBooks export chosen for import.</summary>
public record QuickBooksFileRow(string Path, string FileName, string Summary);

/// <summary>
/// "Import from QuickBooks": the export guide for QuickBooks Online or Desktop, and the chosen exports (dropped,
/// picked, a folder of them, or a .zip holding them); Continue sends them all through the import analysis.
/// </summary>
public partial class QuickBooksImportModalViewModel : ObservableObject
{
    /// <summary>
    /// The spreadsheet extensions plus .zip. IsAccepted compares these against the lower-cased
    /// extension.
    /// </summary>
    private static readonly string[] Accepted = [.. SpreadsheetAnalyzer.Extensions, ".zip"];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDesktopSelected))] private bool _isOnlineSelected = true;
    [ObservableProperty] private bool _isOpen;

    public bool IsDesktopSelected => !IsOnlineSelected;

    public ObservableCollection<QuickBooksFileRow> Files { get; } = [];

    public bool HasFiles => Files.Count > 0;

    public string FilesSummary => Files.Count == 1 ? "1 file ready".Translate() : "{0} files ready".TranslateFormat(Files.Count);

    /// <summary>
    /// Files is a plain collection, so its changes raise HasFiles and FilesSummary from here.
    /// </summary>
    public QuickBooksImportModalViewModel() => Files.CollectionChanged += (_, _) =>
    {
        OnPropertyChanged(nameof(HasFiles));
        OnPropertyChanged(nameof(FilesSummary));
    };

    /// <summary>Whether the path is a file the import takes (a spreadsheet or a .zip of them).</summary>
    public static bool IsAccepted(string? path) =>
        path != null && Accepted.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path);

    public void Open()
    {
        // Each opening starts with an empty file list.
        Files.Clear();
        IsOpen = true;
    }

    /// <summary>Adds a dropped or picked path: a folder adds its spreadsheets, a .zip the spreadsheets it holds; others and repeats are skipped.</summary>
    public void AddFile(string path)
    {
        // A folder adds each file directly inside it, in sorted order. Each one goes back through
        // AddFile, so all the checks apply and subfolders are not entered.
        if (Directory.Exists(path))
        {
            foreach (var file in Directory.GetFiles(path).Order())
                AddFile(file);
            return;
        }
        // Missing files, other extensions and paths already listed are skipped.
        if (!IsAccepted(path) || Files.Any(f => f.Path == path))
            return;
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // Each .zip gets a new temporary folder, so entries from different archives do not
            // overwrite each other. The archive itself is never listed.
            var folder = Directory.CreateTempSubdirectory("zentavia-import").FullName;
            using var zip = ZipFile.OpenRead(path);
            // Only entries that have a file name and a spreadsheet extension are extracted; folder
            // entries have an empty Name.
            foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0 && SpreadsheetAnalyzer.Extensions.Contains(Path.GetExtension(e.Name).ToLowerInvariant())))
            {
                var target = Path.Combine(folder, entry.Name);
                entry.ExtractToFile(target, overwrite: true);
                // A name that is already listed is not added again.
                if (Files.All(f => f.FileName != entry.Name))
                    Files.Add(new QuickBooksFileRow(target, entry.Name, "From {0}".TranslateFormat(Path.GetFileName(path))));
            }
            return;
        }
        // A CSV gets a note. Other files show their size in whole KB, at least 1, so 300 bytes
        // gives 1 KB and 5,000 bytes gives 4 KB.
        Files.Add(new QuickBooksFileRow(path, Path.GetFileName(path), Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? "CSV: Excel keeps more of the report".Translate() : "{0:N0} KB".TranslateFormat(Math.Max(1, new FileInfo(path).Length / 1024))));
    }

    [RelayCommand]
    private void SelectOnline() => IsOnlineSelected = true;

    [RelayCommand]
    private void SelectDesktop() => IsOnlineSelected = false;

    [RelayCommand]
    private async Task BrowseFiles()
    {
        // The picker here allows several files and also offers *.zip.
        foreach (var path in await ImportMappingDialogViewModel.PickFilesAsync("Choose QuickBooks exports".Translate(), allowMultiple: true, "*.zip"))
            AddFile(path);
    }

    [RelayCommand]
    private void RemoveFile(QuickBooksFileRow? row)
    {
        if (row != null)
            Files.Remove(row);
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private void Continue()
    {
        // Every listed path, extracted zip entries included, goes to the one import analysis.
        // IsOnlineSelected is not passed on.
        IsOpen = false;
        App.ImportMappingDialogViewModel.Open(Files.Select(f => f.Path).ToList());
    }
}
