/*
 * Checks forecasting and the insights page against companies with a regular, known history.
 * OpenCompany creates a company through App.CompanyManager and adds one revenue and one expense
 * for each month before the current one, with amounts from optional functions. The Forecasting
 * methods are then called directly, or through AnalyticsPageViewModel and an InsightsPage shown in
 * a headless window whose visible TextBlocks are read back. The tests cover trend and season
 * detection, accuracy scoring and backtests, stored live predictions, overdue invoices, rising
 * expense categories, low stock, empty states and chart export.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Xunit;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Insights;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Services;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class InsightsTests
{
    /// <summary>
    /// First day of the current month; every history month is counted back from it, so the current
    /// month itself gets no records.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>A company opened in the program with one revenue and one expense in each of the last <paramref name="months"/> months.</summary>
    private static CompanyData OpenCompany(int months, Func<int, decimal>? revenue = null, Func<int, decimal>? expenses = null)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Acme.zentavia"), "Acme");
        var data = App.CompanyManager.CompanyData!;
        for (var i = 0; i < months; i++)
        {
            // i - months runs from -months up to -1, so with months = 6 the records fall in the
            // six months before this one.
            var month = ThisMonth.AddMonths(i - months);
            // Revenue falls on the tenth day and the expense on the fifth, defaulting to 1000 and
            // 400, so a default history is flat.
            data.Revenues.Add(new Revenue { Id = $"R{i}", Date = month.AddDays(9), CustomerId = "C1", LineItems = [new LineItem { UnitPrice = revenue?.Invoke(i) ?? 1000 }] });
            data.Expenses.Add(new Expense { Id = $"E{i}", Date = month.AddDays(4), Amount = expenses?.Invoke(i) ?? 400, Category = "Rent" });
        }
        return data;
    }

    [Fact]
    public void Forecast_follows_trend_and_season_of_a_two_year_history()
    {
        // A rising trend of 20 a month plus a twelve-month sine wave; at i = 24 the sine term is
        // zero, so the forecast must fall within 5% of 1000 + 480 = 1480.
        double Value(int i) => 1000 + 20 * i + 200 * Math.Sin(2 * Math.PI * i / 12);
        var forecast = Forecasting.Predict(Enumerable.Range(0, 24).Select(Value).ToArray())!;

        Assert.InRange(forecast.Value, Value(24) * 0.95, Value(24) * 1.05);
        Assert.True(forecast.Low < forecast.Value && forecast.Value < forecast.High);
        Assert.Equal((ForecastTrend.Growing, true, "High"), (forecast.Trend, forecast.IsSeasonal, forecast.ConfidenceBand));

        // A flat series forecasts its own value with no trend or season and with low confidence,
        // while two values are too few and give null.
        var flat = Forecasting.Predict([500, 500, 500, 500])!;
        Assert.Equal((500.0, ForecastTrend.Stable, false), (flat.Value, flat.Trend, flat.IsSeasonal));
        Assert.True(flat.Confidence < 50);
        Assert.Null(Forecasting.Predict([500, 500]));
    }

    [AvaloniaFact]
    public void Accuracy_is_how_close_a_forecast_came_and_backtests_check_each_month_against_the_months_before()
    {
        // Accuracy scores how far the forecast misses relative to the actual: 90 and 110 against
        // 100 both miss by 10% and score 90, and 300 misses by 200% and is held at 0. An actual of
        // zero scores 100 when the forecast is also zero and 0 otherwise.
        Assert.Equal((90.0, 90.0, 0.0, 100.0, 0.0), (Forecasting.Accuracy(90, 100), Forecasting.Accuracy(110, 100),
            Forecasting.Accuracy(300, 100), Forecasting.Accuracy(0, 0), Forecasting.Accuracy(5, 0)));

        // Ten flat months: the backtest covers every month after the first six, and each one
        // scores 100 on both sides.
        var history = Forecasting.History(OpenCompany(10), DateTime.Today);
        var backtest = Forecasting.Backtest(history);
        Assert.Equal(history.Skip(6).Select(m => m.Month), backtest.Select(p => p.Period));
        Assert.All(backtest, p => Assert.Equal((false, 100.0, 100.0), (p.IsLive, p.RevenueAccuracy, p.ExpensesAccuracy)));
    }

    [AvaloniaFact]
    public void Live_prediction_is_kept_when_made_and_checked_after_its_month()
    {
        var data = OpenCompany(8);
        // A live prediction stored for last month: the actual revenue of 1000 against 900 scores
        // 90%, and actual expenses of 400 against 500 miss by 25% and score 75%.
        data.Predictions.Add(new StoredPrediction { Period = ThisMonth.AddMonths(-1), Revenue = 900, Expenses = 500, Confidence = 70 });
        var vm = new AnalyticsPageViewModel();

        var live = vm.PastPredictions.Single(p => p.Type == "Live");
        Assert.Equal((ThisMonth.AddMonths(-1).ToString("MMM yyyy"), "90%", "75%", "70%"), (live.Period, live.RevenueAccuracy, live.ExpensesAccuracy, live.Confidence));
        // Eight months leave two backtested months after the first six, beside the one live
        // prediction.
        Assert.Equal((1, 2), (vm.LivePredictionsCount, vm.BacktestedPredictionsCount));
        // The overall figure matches the mean of the six scores: (90 + 75 + 100 + 100 + 100 + 100)
        // / 6 ≈ 94.17, shown as 94%.
        Assert.Equal("94%", vm.PastPredictionsOverallAccuracy);
        Assert.True(vm.HasPastPredictionsChart);

        // Building the view model stores a prediction for the current month, and the flat history
        // makes its revenue 1000.
        var kept = data.Predictions.Single(p => p.Period == ThisMonth);
        Assert.Equal(1000, kept.Revenue, 3);
        Assert.Equal("$1,000.00", vm.Predictions[0].Value);
        // Changing the scenario must not store a second prediction for the same month.
        vm.SelectedScenario = "Conservative";
        Assert.Single(data.Predictions, p => p.Period == ThisMonth);
    }

    [AvaloniaFact]
    public void Insights_show_overdue_invoices_and_a_rising_category()
    {
        // Expenses are 400 every month except the last, which is 900: (900 - 400) / 400 gives the
        // 125% rise.
        var data = OpenCompany(6, expenses: i => i == 5 ? 900 : 400);
        // Due ten days ago and still Sent, so it counts as overdue; 2 × 150 gives the $300.00
        // owed.
        data.Invoices.Add(new Invoice
        {
            Id = "INV-1", CustomerId = "C1", IssueDate = DateTime.Today.AddDays(-40), DueDate = DateTime.Today.AddDays(-10),
            Status = InvoiceStatus.Sent, LineItems = [new LineItem { Quantity = 2, UnitPrice = 150 }]
        });
        var window = new Window { Content = new InsightsPage { DataContext = new AnalyticsPageViewModel() }, Width = 1200, Height = 900 };
        window.Show();

        // Only effectively visible text is collected, so hidden parts of the page cannot satisfy
        // the checks.
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("1 overdue invoice(s)", texts);
        Assert.Contains("Customers owe $300.00 past the due date.", texts);
        Assert.Contains($"Rent expenses rose 125% in {ThisMonth.AddMonths(-1):MMMM}", texts);
        Assert.Contains("Check the recent Rent expenses.", texts);
    }

    [AvaloniaFact]
    public void Insights_leave_out_unaccepted_and_returned_expenses_and_read_available_stock_after_adjustments()
    {
        var data = OpenCompany(6);
        // A pending expense and a returned one are both large enough to show as a rising category
        // if they were counted.
        data.Expenses.Add(new Expense { Id = "E9", Date = ThisMonth.AddMonths(-1).AddDays(20), Amount = 88888, Category = "Rent", IsPendingAcceptance = true });
        data.Expenses.Add(new Expense { Id = "E10", Date = ThisMonth.AddMonths(-1).AddDays(21), Amount = 6000, Category = "Supplies", IsReturned = true });
        data.Products.Add(new Product { Id = "P1", Name = "Mug", ReorderPoint = 10, Stock = [new() { LocationId = "LOC-1", Quantity = 3 }] });
        data.Products.Add(new Product { Id = "P2", Name = "Cup", ReorderPoint = 10, Stock = [new() { LocationId = "LOC-1", Quantity = 50, Reserved = 5 }] });
        // P1 ends at 3 + 100 = 103, far over its reorder point. P2 ends at 50 - 38 = 12, less 5
        // reserved, which gives 7, at or below 10, so only Cup is reported.
        data.StockAdjustments.Add(new StockAdjustment { ProductId = "P1", LocationId = "LOC-1", Type = StockAdjustmentType.Add, Quantity = 100 });
        data.StockAdjustments.Add(new StockAdjustment { ProductId = "P2", LocationId = "LOC-1", Type = StockAdjustmentType.Remove, Quantity = 38 });

        var insight = Assert.Single(new AnalyticsPageViewModel().Insights);
        Assert.Equal(("1 product(s) low on stock", "Cup at or below the reorder point."), (insight.Message, insight.Description));
    }

    [AvaloniaFact]
    public void New_company_shows_the_empty_states()
    {
        // Zero months gives a company with no records at all.
        OpenCompany(0);
        var vm = new AnalyticsPageViewModel();
        var window = new Window { Content = new InsightsPage { DataContext = vm }, Width = 1200, Height = 900 };
        window.Show();

        Assert.Equal((false, false, false), (vm.HasPredictions, vm.HasInsights, vm.HasPastPredictions));
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Contains("Predictions appear once there are three months of revenue and expenses.", texts);
        Assert.Contains(texts, t => t?.StartsWith("Nothing to point out yet.") == true);
        // With no history, opening the page stores no prediction.
        Assert.Empty(App.CompanyManager.CompanyData!.Predictions);
    }

    [AvaloniaFact]
    public async Task Accuracy_chart_saves_as_png_and_exports_to_excel()
    {
        OpenCompany(9);
        var folder = TestApp.NewFolder();
        // PickSavePath stands in for the save dialog and builds each path in the test folder from
        // the suggested name and extension.
        var vm = new AnalyticsPageViewModel { PickSavePath = (_, name, extension) => Task.FromResult<string?>(Path.Combine(folder, $"{name}.{extension}")) };
        vm.OpenChartMenu(40, 50);
        Assert.Equal((true, 40.0, 50.0), (vm.IsChartContextMenuOpen, vm.ChartContextMenuX, vm.ChartContextMenuY));

        await vm.SaveChartAsImageCommand.ExecuteAsync(null);
        // The first four bytes of a PNG file are its signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.Combine(folder, "Forecast accuracy.png"))[..4]);
        vm.ExportChartToExcelCommand.Execute(null);
        using var book = new XLWorkbook(Path.Combine(folder, "Forecast accuracy.xlsx"));
        var sheet = book.Worksheet(1);
        // Nine months leave three backtested months. Row 1 holds the headers, so row 4 is the
        // latest month, last month, scoring 100.
        Assert.Equal(("Revenue Accuracy", "Expenses Accuracy", 100.0), (sheet.Cell(1, 2).GetString(), sheet.Cell(1, 3).GetString(), sheet.Cell(4, 2).GetDouble()));
        Assert.Equal(ThisMonth.AddMonths(-1).ToString("MMM yy"), sheet.Cell(4, 1).GetString());
    }
}
