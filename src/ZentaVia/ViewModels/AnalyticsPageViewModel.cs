/*
 * Backs the Insights page. Refresh reads the open company's records, builds the monthly history
 * once, and from it derives the insight list, this month's predictions for the chosen scenario and
 * the list of past predictions. Past predictions combine live ones stored with the company and
 * backtested ones, and ShowAccuracy turns them into an overall figure, a trend and a line chart.
 * The first time predictions are made for a month, Predict stores them with the company. Changing
 * the scenario reruns the whole Refresh, and the modal flags only open and close the dialogs.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.VisualElements;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Insights;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.ViewModels;

/// <summary>One row of the insight list: a coloured dot, what was noticed, why it matters, and what to do.</summary>
public record InsightItem(IBrush InsightColor, string Message, string Description, string? ActionText, bool IsLastItem)
{
    public bool HasActionText => !string.IsNullOrEmpty(ActionText);
}

/// <summary>A figure predicted for the current month, for the chosen scenario, with its range and confidence.</summary>
public record PredictionItem(string Name, string Value, string RangeText, string ConfidenceText, string TrendText);

public record PastPredictionItemViewModel(string Period, string Type, string ForecastRevenue, string ActualRevenue, string RevenueAccuracy,
    string ForecastExpenses, string ActualExpenses, string ExpensesAccuracy, string Confidence);

/// <summary>
/// The Insights page: insights found in the company's records, this month's predictions (revenue, expenses, profit,
/// customers) with range, scenarios and confidence, the "How predictions work" modal and the past predictions with
/// their accuracy table and chart.
/// </summary>
public partial class AnalyticsPageViewModel : ChartMenuViewModel
{
    /// <summary>
    /// Live and backtested past predictions sorted by month, with live before backtested in the
    /// same month. ShowAccuracy and AccuracyChart both read it after Refresh fills it.
    /// </summary>
    private List<PastPrediction> _past = [];

    public AnalyticsPageViewModel() => Refresh();

    /// <summary>
    /// These strings are the values Pick matches; any other value is treated as Baseline.
    /// </summary>
    public IReadOnlyList<string> Scenarios { get; } = ["Conservative", "Baseline", "Optimistic"];

    [ObservableProperty]
    private string _selectedScenario = "Baseline";

    [ObservableProperty]
    private IReadOnlyList<InsightItem> _insights = [];

    [ObservableProperty]
    private IReadOnlyList<PredictionItem> _predictions = [];

    [ObservableProperty]
    private string? _predictionsTitle;

    [ObservableProperty]
    private bool _isPredictionInfoOpen;

    [ObservableProperty]
    private bool _isPastPredictionsModalOpen;

    [ObservableProperty]
    private IReadOnlyList<PastPredictionItemViewModel> _pastPredictions = [];

    [ObservableProperty]
    private string? _pastPredictionsOverallAccuracy;

    [ObservableProperty]
    private string? _pastPredictionsTrendText;

    [ObservableProperty]
    private string? _pastPredictionsTrendDescription;

    [ObservableProperty]
    private Color _pastPredictionsTrendColor;

    [ObservableProperty]
    private int _livePredictionsCount;

    [ObservableProperty]
    private int _backtestedPredictionsCount;

    [ObservableProperty]
    private IChartElement? _pastPredictionsChartTitle;

    [ObservableProperty]
    private IEnumerable<ISeries>? _pastPredictionsChartSeries;

    [ObservableProperty]
    private IEnumerable<ICartesianAxis>? _pastPredictionsChartXAxes;

    [ObservableProperty]
    private IEnumerable<ICartesianAxis>? _pastPredictionsChartYAxes;

    public bool HasInsights => Insights.Count > 0;

    public bool HasPredictions => Predictions.Count > 0;

    public bool HasPastPredictions => PastPredictions.Count > 0;

    /// <summary>
    /// A chart needs at least two past predictions; one row is shown only in the table.
    /// </summary>
    public bool HasPastPredictionsChart => PastPredictions.Count > 1;

    public string PastPredictionsEmptyMessage =>
        "Predictions are checked against what happened once there are seven months of records: six to learn from and one to compare.".Translate();

    public System.Windows.Input.ICommand ExportChartToExcelCommand => ExportToExcelCommand;

    public System.Windows.Input.ICommand ExportChartToGoogleSheetsCommand => ExportToGoogleSheetsCommand;

    partial void OnSelectedScenarioChanged(string value) => Refresh();

    /// <summary>Recomputes insights, predictions and past predictions from the open company's records.</summary>
    public void Refresh()
    {
        // With no company open, an empty CompanyData is used, and Predict then stores nothing
        // because it is not the open company's data.
        var data = App.CompanyManager.CompanyData ?? new CompanyData();
        var today = DateTime.Today;
        var history = Forecasting.History(data, today);
        Insights = InsightRules.Find(data, history, today);
        Predictions = Predict(data, history, today);
        PredictionsTitle = "Predictions for {0}".TranslateFormat(today.ToString("MMMM yyyy"));

        // `!p.IsLive` is false for live predictions, and false sorts first, so within a month the
        // live entry precedes the backtested one.
        _past = Forecasting.CheckLive(data.Predictions, history).Concat(Forecasting.Backtest(history)).OrderBy(p => p.Period).ThenBy(p => !p.IsLive).ToList();
        LivePredictionsCount = _past.Count(p => p.IsLive);
        BacktestedPredictionsCount = _past.Count(p => !p.IsLive);
        string Money(double v) => CurrencyInfo.FormatAmount((decimal)v, data.Settings.Localization.Currency);
        PastPredictions = _past.Select(p => new PastPredictionItemViewModel(p.Period.ToString("MMM yyyy"), (p.IsLive ? "Live" : "Backtested").Translate(),
            Money(p.ForecastRevenue), Money(p.ActualRevenue), $"{p.RevenueAccuracy:0}%", Money(p.ForecastExpenses), Money(p.ActualExpenses),
            $"{p.ExpensesAccuracy:0}%", $"{p.Confidence}%")).ToList();
        // Runs after `_past` is filled, since the accuracy figures and chart are computed from it.
        ShowAccuracy();
        // The Has… properties are computed and raise no notice of their own, so they are announced
        // after their lists change.
        OnPropertyChanged(nameof(HasInsights));
        OnPropertyChanged(nameof(HasPredictions));
        OnPropertyChanged(nameof(HasPastPredictions));
        OnPropertyChanged(nameof(HasPastPredictionsChart));
    }

    private IReadOnlyList<PredictionItem> Predict(CompanyData data, List<MonthFigures> history, DateTime today)
    {
        var revenue = Forecasting.Predict(history.Select(m => m.Revenue).ToArray());
        var expenses = Forecasting.Predict(history.Select(m => m.Expenses).ToArray());
        var customers = Forecasting.Predict(history.Select(m => (double)m.Customers).ToArray());
        // When any of the three forecasts is missing, the page shows no predictions and nothing is
        // stored.
        if (revenue == null || expenses == null || customers == null)
            return [];
        var month = new DateTime(today.Year, today.Month, 1);
        // A prediction is stored only for the open company and only once per month, so later
        // refreshes and scenario changes do not replace it. Its confidence is the mean of the
        // revenue and expense confidences.
        if (App.CompanyManager.CompanyData == data && data.Predictions.All(p => p.Period != month))
        {
            data.Predictions.Add(new StoredPrediction
            {
                Period = month, MadeOn = today, Revenue = revenue.Value, Expenses = expenses.Value, Confidence = (revenue.Confidence + expenses.Confidence) / 2
            });
            data.MarkAsModified();
        }
        string Money(double v) => CurrencyInfo.FormatAmount((decimal)v, data.Settings.Localization.Currency);
        // Conservative: low revenue and customers, high expenses; Optimistic the opposite; Baseline the middle.
        double Pick(Forecast f, bool good) => SelectedScenario switch
        {
            "Conservative" => good ? f.Low : f.High,
            "Optimistic" => good ? f.High : f.Low,
            _ => f.Value
        };
        // The confidence is labelled High at 80 and above, Medium from 50 to 79 and Low below 50,
        // so 85 shows as "85% · High".
        PredictionItem Item(string name, string value, string range, int confidence, ForecastTrend trend) =>
            new(name.Translate(), value, range, $"{confidence}% · {(confidence >= 80 ? "High" : confidence >= 50 ? "Medium" : "Low").Translate()}",
                trend.ToString().Translate());
        // Profit uses the scenario's picks. With revenue 10,000 (range 8,000–12,000) and expenses
        // 6,000 (range 5,000–7,000), Baseline gives 4,000 and Conservative gives 8,000 - 7,000 =
        // 1,000.
        var profit = Pick(revenue, true) - Pick(expenses, false);
        return
        [
            Item("Revenue", Money(Pick(revenue, true)), $"{Money(revenue.Low)} – {Money(revenue.High)}", revenue.Confidence, revenue.Trend),
            Item("Expenses", Money(Pick(expenses, false)), $"{Money(expenses.Low)} – {Money(expenses.High)}", expenses.Confidence, expenses.Trend),
            Item("Profit", Money(profit), $"{Money(revenue.Low - expenses.High)} – {Money(revenue.High - expenses.Low)}",
                Math.Min(revenue.Confidence, expenses.Confidence), profit >= history[^1].Profit ? ForecastTrend.Growing : ForecastTrend.Declining),
            Item("Customers", $"{Pick(customers, true):0}", $"{customers.Low:0} – {customers.High:0}", customers.Confidence, customers.Trend),
        ];
    }

    /// <summary>Overall accuracy (the average of every past prediction) and whether the later half did better than the earlier.</summary>
    private void ShowAccuracy()
    {
        // Each past prediction scores the mean of its revenue and expense accuracy.
        var accuracies = _past.Select(p => (p.RevenueAccuracy + p.ExpensesAccuracy) / 2).ToList();
        PastPredictionsOverallAccuracy = accuracies.Count == 0 ? "–" : $"{accuracies.Average():0}%";
        // The later half's average minus the earlier half's; with an odd count the later half has
        // the extra item. Scores of 70, 74, 80 and 82 give 81 - 72 = 9, shown as "↑ 9 pts".
        var change = accuracies.Count < 2 ? 0 : accuracies.Skip(accuracies.Count / 2).Average() - accuracies.Take(accuracies.Count / 2).Average();
        (PastPredictionsTrendText, PastPredictionsTrendDescription, PastPredictionsTrendColor) = change switch
        {
            >= 2 => ($"↑ {change:0} pts", "more accurate lately".Translate(), Color.Parse("#16A34A")),
            <= -2 => ($"↓ {-change:0} pts", "less accurate lately".Translate(), Color.Parse("#DC2626")),
            _ => ("→", "steady".Translate(), Color.Parse("#64748B"))
        };
        var content = AccuracyChart;
        PastPredictionsChartTitle = new LabelVisual { Text = "Forecast accuracy by month".Translate(), TextSize = 14 };
        PastPredictionsChartSeries = ChartExport.Series(content, line: true);
        PastPredictionsChartXAxes = ChartExport.XAxes(content);
        // The Y axis is fixed at 0–100 so that percentages from different months compare on one
        // scale.
        PastPredictionsChartYAxes = [new Axis { MinLimit = 0, MaxLimit = 100, TextSize = 11, Labeler = v => $"{v:0}%" }];
    }

    private WidgetContent AccuracyChart
    {
        get
        {
            // Grouping by month lets a month with both a live and a backtested prediction show one
            // averaged point per series.
            var periods = _past.GroupBy(p => p.Period).ToList();
            return new WidgetContent(Labels: periods.Select(g => g.Key.ToString("MMM yy")).ToArray(),
                Series: [("Revenue Accuracy".Translate(), periods.Select(g => Math.Round(g.Average(p => p.RevenueAccuracy), 1)).ToArray()),
                    ("Expenses Accuracy".Translate(), periods.Select(g => Math.Round(g.Average(p => p.ExpensesAccuracy), 1)).ToArray())]);
        }
    }

    /// <summary>
    /// Gives the inherited chart menu the accuracy chart to export, as a line chart.
    /// </summary>
    protected override (string Name, WidgetContent Content, bool Line)? MenuChart => ("Forecast accuracy".Translate(), AccuracyChart, true);

    /// <summary>Opens the chart menu at a point of the past-predictions modal.</summary>
    public void OpenChartMenu(double x, double y) => OpenChartContextMenu(x, y);

    [RelayCommand]
    private void OpenPredictionInfo() => IsPredictionInfoOpen = true;

    [RelayCommand]
    private void ClosePredictionInfo() => IsPredictionInfoOpen = false;

    [RelayCommand]
    private void OpenPastPredictionsModal() => IsPastPredictionsModalOpen = true;

    [RelayCommand]
    private void ClosePastPredictionsModal()
    {
        // The chart menu is closed as well, so it does not stay open after the modal it belongs to
        // is closed.
        IsChartContextMenuOpen = false;
        IsPastPredictionsModalOpen = false;
    }
}
