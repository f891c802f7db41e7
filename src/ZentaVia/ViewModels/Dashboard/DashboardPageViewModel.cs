/*
 * Runs the dashboard page: it owns the widget layout, turns the selected date range into a
 * DashboardRange, recomputes each placed widget from it, and sets the banners. Layout changes and
 * new date range or chart type selections all go through Layout.Changed, which calls Refresh, so
 * widget content, range text and banners are rebuilt together. The chart menu reads the widget it
 * was opened on through MenuChart.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Platform;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels.Dashboard;

/// <summary>
/// The dashboard: its layout of widgets computed for the chosen date range and chart type, the banners, and the
/// chart right-click menu (save as image, export to Excel or Google Sheets).
/// </summary>
public partial class DashboardPageViewModel : ChartMenuViewModel
{
    /// <summary>
    /// Refresh only checks these keys for null, so any stored value counts as dismissed.
    /// </summary>
    private const string NewsletterDismissedKey = "Dashboard.NewsletterDismissed";
    private const string ReviewDismissedKey = "Dashboard.ReviewDismissed";

    public DashboardPageViewModel()
    {
        // Layout has to be assigned before Load, because Load ends in Changed, which calls
        // Refresh, and Refresh walks Layout.Widgets.
        Layout = new DashboardLayoutViewModel(this);
        Layout.Load();
    }

    public DashboardLayoutViewModel Layout { get; }

    public IReadOnlyList<string> DateRangeOptions { get; } =
        ["This Month", "Last Month", "Last 3 Months", "Last 6 Months", "This Year", "Last Year", "All Time"];

    public IReadOnlyList<string> ChartTypeOptions { get; } = ["Column", "Line"];

    /// <summary>
    /// This default has no case of its own in Range; the fallback arm handles it, from the first of
    /// January to today.
    /// </summary>
    [ObservableProperty]
    private string _selectedDateRange = "This Year";

    [ObservableProperty]
    private string _selectedChartType = "Column";

    [ObservableProperty]
    private string? _selectedDateRangeDescription;

    [ObservableProperty]
    private bool _showNoDataMessage;

    [ObservableProperty]
    private bool _showQuestionBanner;

    [ObservableProperty]
    private string? _questionBannerMessage;

    [ObservableProperty]
    private bool _showNewsletterBanner;

    [ObservableProperty]
    private bool _showReviewBanner;

    public bool ShowChartResetZoom => false;

    public bool ShowChartExportOptions => true;

    public bool ShowGoogleSheetsExport => true;

    /// <summary>
    /// This has no change notification of its own, so Refresh raises it by hand.
    /// </summary>
    public bool ShowSampleCompanyNotice => App.CompanyManager.CompanyData?.IsSampleCompany == true;

    /// <summary>The chart the right-click menu was opened on.</summary>
    public DashboardWidgetViewModel? ContextMenuWidget { get; private set; }

    partial void OnSelectedDateRangeChanged(string value) => Layout.Changed();

    partial void OnSelectedChartTypeChanged(string value) => Layout.Changed();

    public DashboardRange Range
    {
        get
        {
            // Each read builds the range anew from today's date; with today in May, for example,
            // Last 3 Months runs from the first of March to today, and Last Month from the first
            // to the last day of April.
            var today = DateTime.Today;
            var month = new DateTime(today.Year, today.Month, 1);
            // With no company open, a new empty CompanyData is used, so widgets compute over no
            // records.
            var data = App.CompanyManager.CompanyData ?? new();
            // All Time starts at the earliest expense, revenue or invoice issue date, counted or
            // not; with no records, DefaultIfEmpty makes the start today.
            var (from, to) = SelectedDateRange switch
            {
                "This Month" => (month, today),
                "Last Month" => (month.AddMonths(-1), month.AddDays(-1)),
                "Last 3 Months" => (month.AddMonths(-2), today),
                "Last 6 Months" => (month.AddMonths(-5), today),
                "Last Year" => (new DateTime(today.Year - 1, 1, 1), new DateTime(today.Year - 1, 12, 31)),
                "All Time" => (data.Expenses.Select(e => e.Date).Concat(data.Revenues.Select(r => r.Date))
                    .Concat(data.Invoices.Select(i => i.IssueDate)).DefaultIfEmpty(today).Min().Date, today),
                _ => (new DateTime(today.Year, 1, 1), today),
            };
            return new DashboardRange(data, from, to);
        }
    }

    /// <summary>Recomputes every widget, the range text and the banners from the company's records.</summary>
    public void Refresh()
    {
        // Range is read once, so every widget, the range text and the data check use the same
        // bounds.
        var range = Range;
        foreach (var widget in Layout.Widgets)
            widget.Content = widget.Definition.Compute(range);
        SelectedDateRangeDescription = "{0} to {1}".TranslateFormat(DateFormatService.Format(range.From), DateFormatService.Format(range.To));
        ShowNoDataMessage = !range.HasData;
        var company = range.Data.Settings.Company;
        // The question banner needs an open company with no industry set.
        ShowQuestionBanner = App.CompanyManager.CompanyData != null && string.IsNullOrEmpty(company.Industry);
        QuestionBannerMessage = "What kind of business is {0}? Add its industry to the company details.".TranslateFormat(company.Name);
        ShowNewsletterBanner = UserSettings.Get(NewsletterDismissedKey) == null;
        // The threshold counts all of the company's records, not only those in the range: for
        // example 12 expenses, 5 revenues and 3 invoices make 20.
        ShowReviewBanner = UserSettings.Get(ReviewDismissedKey) == null
            && range.Data.Expenses.Count + range.Data.Revenues.Count + range.Data.Invoices.Count >= 20;
        OnPropertyChanged(nameof(ShowSampleCompanyNotice));
    }

    [RelayCommand]
    private void AnswerQuestion() => App.EditCompanyModalViewModel.OpenModal();

    [RelayCommand]
    private void SignUpNewsletter() => App.UpdateEmailModalViewModel.Open();

    [RelayCommand]
    private void DismissNewsletterBanner()
    {
        UserSettings.Set(NewsletterDismissedKey, "1");
        ShowNewsletterBanner = false;
    }

    [RelayCommand]
    private void LeaveReview()
    {
        // Opens the configured review address, falling back to a built-in one, and then dismisses
        // the banner through the same setting as the dismiss button.
        SystemOpener.Open(ApiConfig.Setting("REVIEW_URL", "https://bookkeeping.example/review/"));
        DismissReviewBanner();
    }

    [RelayCommand]
    private void DismissReviewBanner()
    {
        UserSettings.Set(ReviewDismissedKey, "1");
        ShowReviewBanner = false;
    }

    /// <summary>
    /// Null when no widget is set; the flag asks for the series to be drawn as lines when the Line
    /// chart type is selected.
    /// </summary>
    protected override (string Name, WidgetContent Content, bool Line)? MenuChart =>
        ContextMenuWidget is { } widget ? (widget.Definition.Name, widget.Content, SelectedChartType == "Line") : null;

    public void OpenChartContextMenu(DashboardWidgetViewModel widget, double x, double y)
    {
        // Set before the base method opens the menu, so MenuChart already refers to this widget.
        ContextMenuWidget = widget;
        OpenChartContextMenu(x, y);
    }
}
