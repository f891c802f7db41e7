/*
 * Drives the reports page: picking a report card and a date range, setting page options,
 * previewing rendered pages, exporting a PDF, and keeping saved templates. Selection is not stored
 * in a field. It lives as IsSelected flags on the item objects, and SelectedReport, IsCustomRange
 * and Period each search their collection for the flagged item, so they need one to be flagged and
 * First throws when none is. Every option, range or report change ends in Refresh, which
 * recomputes Period, rebuilds the report from the live company data and re-renders the preview
 * bitmaps. SelectTemplate assigns several options under the _applying guard so that the preview is
 * drawn only once, at the end.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Reports;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// The Reports page: the five reports, a date range, page options and a preview of the report's pages; export to PDF,
/// saved templates (kept in the company data) and the package for the accountant.
/// </summary>
public partial class ReportsPageViewModel : ViewModelBase
{
    /// <summary>
    /// Compared against item names in IsCustomRange and in Period's default arm. The other range
    /// names are literals matched by Period's switch, so a name in the constructor list that
    /// differs from the switch falls through to the custom dates.
    /// </summary>
    public const string CustomRange = "Custom range";

    /// <summary>
    /// True while SelectTemplate assigns several observable properties. Their change handlers call
    /// Refresh, which returns at once, so the work is not repeated for each property.
    /// </summary>
    private bool _applying;

    [ObservableProperty] private ReportPageSize _selectedPageSize;
    [ObservableProperty] private ReportOrientation _selectedOrientation;
    [ObservableProperty] private bool _includeChart = true;
    /// <summary>
    /// Defaults to January 1 of the current year through today. DateTime converts implicitly to
    /// DateTimeOffset with the local offset.
    /// </summary>
    [ObservableProperty] private DateTimeOffset? _customFrom = new DateTime(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTimeOffset? _customTo = DateTime.Today;
    [ObservableProperty] private string _periodText = "";
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private ReportTemplateItem? _renamingTemplate;
    [ObservableProperty] private string _renameText = "";

    public ReportsPageViewModel()
    {
        // Creates one card for each ReportType value, in enum order, and selects the first.
        Reports = new(Enum.GetValues<ReportType>().Select(t => new ReportTypeItem(t)));
        Reports[0].IsSelected = true;
        DateRanges = new(new[] { "This month", "Last month", "This quarter", "This year", "Last year", CustomRange }.Select(n => new DateRangeItem(n)));
        // Index 3 is "This year", the starting range. SelectTemplate falls back to the same index.
        DateRanges[3].IsSelected = true;
    }

    public ObservableCollection<ReportTypeItem> Reports { get; }

    public ObservableCollection<DateRangeItem> DateRanges { get; }

    public ObservableCollection<ReportTemplateItem> Templates { get; } = [];

    public IReadOnlyList<ReportPageSize> PageSizes { get; } = Enum.GetValues<ReportPageSize>();

    public IReadOnlyList<ReportOrientation> Orientations { get; } = Enum.GetValues<ReportOrientation>();

    public ObservableCollection<Bitmap> PreviewPages { get; } = [];

    /// <summary>
    /// Computed rather than stored, so OpenReport raises its change notification by hand.
    /// </summary>
    public ReportTypeItem SelectedReport => Reports.First(r => r.IsSelected);

    public bool IsCustomRange => DateRanges.First(d => d.IsSelected).Name == CustomRange;

    public bool IsRenaming => RenamingTemplate != null;

    /// <summary>
    /// Null when no company is open. BuildReport then returns null, and SaveTemplate and
    /// DeleteTemplate do nothing.
    /// </summary>
    private static CompanyData? Data => App.CompanyManager.CompanyData;

    /// <summary>The first and last day of the chosen range.</summary>
    public (DateTime From, DateTime To) Period
    {
        get
        {
            var today = DateTime.Today;
            var month = new DateTime(today.Year, today.Month, 1);
            // Integer division finds the quarter's first month. For August (8), (8 - 1) / 3 * 3 +
            // 1 = 7, which gives July 1.
            var quarter = new DateTime(today.Year, (today.Month - 1) / 3 * 3 + 1, 1);
            // Each end date is the next period's start minus one day, so month lengths and leap
            // years come out right. In January, "Last month" runs from December 1 to December 31
            // of the previous year. Null custom pickers fall back to today, and .Date drops the
            // time of day.
            return DateRanges.First(d => d.IsSelected).Name switch
            {
                "This month" => (month, month.AddMonths(1).AddDays(-1)),
                "Last month" => (month.AddMonths(-1), month.AddDays(-1)),
                "This quarter" => (quarter, quarter.AddMonths(3).AddDays(-1)),
                "This year" => (new DateTime(today.Year, 1, 1), new DateTime(today.Year, 12, 31)),
                "Last year" => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
                _ => ((CustomFrom ?? today).Date, (CustomTo ?? today).Date),
            };
        }
    }

    /// <summary>The page's first showing: the company's templates and the preview.</summary>
    public void Load()
    {
        // Rebuilds every template card from the company data, which discards the cards' IsSelected
        // flags. It is passed as the last argument to the record helpers below.
        Templates.Clear();
        foreach (var template in Data?.ReportTemplates ?? [])
            Templates.Add(new ReportTemplateItem(template));
        Refresh();
    }

    /// <summary>
    /// Builds from the current company data on each call; nothing is cached.
    /// </summary>
    public ReportDocument? BuildReport() =>
        Data == null ? null : ReportBuilder.Build(SelectedReport.Type, Data, Period.From, Period.To);

    /// <summary>Works out the chosen report again and draws its pages.</summary>
    public void Refresh()
    {
        if (_applying)
            return;
        // Range selection changes reach the page only through Refresh, so the IsCustomRange
        // notification is raised here.
        OnPropertyChanged(nameof(IsCustomRange));
        var (from, to) = Period;
        PeriodText = "{0} to {1}".TranslateFormat(DateFormatService.Format(from), DateFormatService.Format(to));
        PreviewPages.Clear();
        // With a reversed custom range, the preview stays empty and no report is built. A valid
        // range clears StatusMessage, so a save or export message lasts only until the next
        // refresh.
        StatusMessage = from > to ? "The range ends before it starts.".Translate() : null;
        if (from > to)
            return;
        // Renders at the size given by the current page size and orientation.
        if (BuildReport() is { } report)
            foreach (var page in ReportRenderer.RenderPages(report, PageSize, IncludeChart))
                PreviewPages.Add(page);
    }

    private SkiaSharp.SKSize PageSize => ReportRenderer.PageSize(SelectedPageSize, SelectedOrientation);

    /// <summary>
    /// Each option change redraws the preview, except while _applying is set.
    /// </summary>
    partial void OnSelectedPageSizeChanged(ReportPageSize value) => Refresh();

    partial void OnSelectedOrientationChanged(ReportOrientation value) => Refresh();

    partial void OnIncludeChartChanged(bool value) => Refresh();

    partial void OnCustomFromChanged(DateTimeOffset? value) => Refresh();

    partial void OnCustomToChanged(DateTimeOffset? value) => Refresh();

    /// <summary>
    /// IsRenaming is derived from RenamingTemplate, so its notification is forwarded here.
    /// </summary>
    partial void OnRenamingTemplateChanged(ReportTemplateItem? value) => OnPropertyChanged(nameof(IsRenaming));

    [RelayCommand]
    private void NavigateToReportPage(ReportTypeItem report) => OpenReport(report.Type);

    [RelayCommand]
    private void OpenReport(ReportType type)
    {
        // Setting the flag from a type comparison deselects every other card. Each type has
        // exactly one card, so exactly one ends up selected.
        foreach (var report in Reports)
            report.IsSelected = report.Type == type;
        OnPropertyChanged(nameof(SelectedReport));
        Refresh();
    }

    [RelayCommand]
    private void SelectDateRange(DateRangeItem range)
    {
        foreach (var item in DateRanges)
            item.IsSelected = item == range;
        Refresh();
    }

    /// <summary>Sets the page to a template's report, range and options (the card passes the item or its id).</summary>
    [RelayCommand]
    private void SelectTemplate(object? parameter)
    {
        // The parameter may be the card item itself or its id string. When an item is passed,
        // "parameter as string" is null and only the reference comparison can match. An unmatched
        // parameter is ignored.
        if (Templates.FirstOrDefault(t => t == parameter || t.Id == parameter as string) is not { } item)
            return;
        foreach (var template in Templates)
            template.IsSelected = template == item;
        var saved = item.Template;
        // Matches the saved untranslated range name. A name not in the list selects nothing, and
        // "This year" is selected instead.
        foreach (var range in DateRanges)
            range.IsSelected = range.Name == saved.DateRange;
        if (!DateRanges.Any(d => d.IsSelected))
            DateRanges[3].IsSelected = true;
        // Templates saved without custom dates have null From and To, so the current pickers are
        // kept. Each assignment's Refresh is skipped under the guard.
        _applying = true;
        (CustomFrom, CustomTo, SelectedPageSize, SelectedOrientation, IncludeChart) =
            (saved.From ?? CustomFrom, saved.To ?? CustomTo, saved.PageSize, saved.Orientation, saved.IncludeChart);
        _applying = false;
        // Runs after _applying is cleared, so this Refresh is the one that draws the preview.
        OpenReport(saved.Type);
    }

    [RelayCommand]
    private void SaveTemplate()
    {
        if (Data is not { } data)
            return;
        // The untranslated name is stored so that Period's switch can match it later; only the
        // display Name is translated.
        var range = DateRanges.First(d => d.IsSelected).Name;
        // From and To are stored only for a custom range. "N" formats the Guid as 32 hex digits
        // with no dashes.
        var template = new ReportTemplate
        {
            Id = Guid.NewGuid().ToString("N"), Name = $"{ReportBuilder.TitleOf(SelectedReport.Type).Translate()} - {range.Translate()}", Type = SelectedReport.Type,
            DateRange = range, From = IsCustomRange ? Period.From : null, To = IsCustomRange ? Period.To : null,
            PageSize = SelectedPageSize, Orientation = SelectedOrientation, IncludeChart = IncludeChart,
        };
        AddRecord(data.ReportTemplates, template, "Save report template".Translate(), Load);
        // Set last, because Refresh clears StatusMessage.
        StatusMessage = "Saved the template \"{0}\".".TranslateFormat(template.Name);
    }

    [RelayCommand]
    private void RenameTemplate(ReportTemplateItem template) => (RenamingTemplate, RenameText) = (template, template.Name);

    [RelayCommand]
    private void CancelRename() => RenamingTemplate = null;

    [RelayCommand]
    private void SaveRename()
    {
        // A blank or whitespace-only name is ignored and the rename stays open. Otherwise the
        // trimmed text is used.
        if (RenamingTemplate is not { } item || RenameText.Trim() is not { Length: > 0 } name)
            return;
        var (template, old) = (item.Template, item.Template.Name);
        // The name is applied before RecordChange, whose undo restores the old name and whose redo
        // reapplies the new one. Load rebuilds the cards, so the computed card Name shows the
        // change.
        template.Name = name;
        RecordChange("Rename report template".Translate(), () => template.Name = old, () => template.Name = name, Load);
        RenamingTemplate = null;
    }

    [RelayCommand]
    private Task DeleteTemplate(ReportTemplateItem template) =>
        Data == null ? Task.CompletedTask : DeleteRecordAsync(Data.ReportTemplates, template.Template, "Delete Template".Translate(),
            "Delete the report template \"{0}\"?".TranslateFormat(template.Name), "Delete report template".Translate(), Load);

    [RelayCommand]
    private async Task ExportPdf()
    {
        // A storage provider exists only under a desktop lifetime with a main window. Without one,
        // the export does nothing.
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        if (Period.From > Period.To || BuildReport() is not { } report || storage == null)
            return;
        // The suggested name is the report title followed by both dates in yyyy-MM-dd form.
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export PDF".Translate(), SuggestedFileName = $"{report.Title} {Period.From:yyyy-MM-dd} {Period.To:yyyy-MM-dd}.pdf", DefaultExtension = "pdf",
            FileTypeChoices = [new FilePickerFileType("PDF") { Patterns = ["*.pdf"] }],
        });
        // Null means the picker was cancelled.
        if (file == null)
            return;
        // The stream is disposed asynchronously after the synchronous WritePdf call returns.
        await using var stream = await file.OpenWriteAsync();
        ReportRenderer.WritePdf(report, PageSize, IncludeChart, stream);
        StatusMessage = "Exported {0}.".TranslateFormat(file.Name);
    }

    [RelayCommand]
    private void SendToAccountant() => App.SendToAccountantModalViewModel.Open();
}

/// <summary>One report card.</summary>
public partial class ReportTypeItem(ReportType type) : ObservableObject
{
    /// <summary>
    /// Holds a description, SVG path data and hex colour for each report type. A type missing from
    /// the table makes the lookups below throw KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<ReportType, (string Description, string Icon, string Color)> Looks = new()
    {
        [ReportType.IncomeStatement] = ("What came in, what went out, and the profit", "M3.5 18.49l6-6.01 4 4L22 6.92l-1.41-1.41-7.09 7.97-4-4L2 16.99z", "#2563EB"),
        [ReportType.BalanceSheet] = ("What the business owns and owes on a day", "M12 3L2 8v2h20V8L12 3zM4 12v6h3v-6H4zm6.5 0v6h3v-6h-3zM17 12v6h3v-6h-3zM2 20v2h20v-2H2z", "#059669"),
        [ReportType.CashFlowStatement] = ("Where the cash came from and went", "M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.57 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z", "#D97706"),
        [ReportType.GeneralLedger] = ("Every posting, account by account", "M4 6h16v2H4zm0 5h16v2H4zm0 5h16v2H4z", "#7C3AED"),
        [ReportType.TaxSummary] = ("Sales tax collected and paid, by month", "M7 15h7v2H7zm0-4h10v2H7zm0-4h10v2H7zM19 3h-4.18C14.4 1.84 13.3 1 12 1s-2.4.84-2.82 2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2z", "#DC2626"),
    };

    public ReportType Type { get; } = type;

    public string Name => ReportBuilder.TitleOf(Type).Translate();

    public string Description => Looks[Type].Description.Translate();

    /// <summary>
    /// A new Geometry or brush is created on each read.
    /// </summary>
    public Geometry IconData => Geometry.Parse(Looks[Type].Icon);

    public IBrush IconForeground => new SolidColorBrush(Color.Parse(Looks[Type].Color));

    /// <summary>
    /// Uses the same colour as the foreground at 0.12 opacity.
    /// </summary>
    public IBrush IconBackground => new SolidColorBrush(Color.Parse(Looks[Type].Color), 0.12);

    [ObservableProperty] private bool _isSelected;
}

/// <summary>One saved template's card.</summary>
public partial class ReportTemplateItem(ReportTemplate template) : ObservableObject
{
    /// <summary>
    /// Reuses the report card's lookups for the template's name, icon and colours.
    /// </summary>
    private readonly ReportTypeItem _look = new(template.Type);

    public ReportTemplate Template { get; } = template;

    public string Id => Template.Id;

    public string Name => Template.Name;

    public string Description => $"{_look.Name} · {Template.DateRange.Translate()}";

    public Geometry Icon => _look.IconData;

    public IBrush IconForeground => _look.IconForeground;

    public IBrush IconBackground => _look.IconBackground;

    [ObservableProperty] private bool _isSelected;
}

public partial class DateRangeItem(string name) : ObservableObject
{
    /// <summary>
    /// Holds the untranslated key that Period's switch and SelectTemplate match against.
    /// </summary>
    public string Name { get; } = name;

    [ObservableProperty] private bool _isSelected;
}
