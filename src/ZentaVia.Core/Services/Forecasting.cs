using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Insights;

namespace ZentaVia.Core.Services;

public enum ForecastTrend { Declining, Stable, Growing }

/// <summary>A forecast of next month: the blended value, its confidence range, the trend, and a 0-100 confidence score.</summary>
public record Forecast(double Value, double Low, double High, int Confidence, ForecastTrend Trend, bool IsSeasonal)
{
    /// <summary>
    /// 80 and over is High, 50 to 79 is Medium, and below 50 is Low.
    /// </summary>
    public string ConfidenceBand => Confidence >= 80 ? "High" : Confidence >= 50 ? "Medium" : "Low";
}

/// <summary>One month's figures from the company's records.</summary>
public record MonthFigures(DateTime Month, double Revenue, double Expenses, int Customers)
{
    public double Profit => Revenue - Expenses;
}

/// <summary>A forecast compared with what happened: made live (kept in the company data) or backtested on history.</summary>
public record PastPrediction(DateTime Period, bool IsLive, double ForecastRevenue, double ActualRevenue, double ForecastExpenses,
    double ActualExpenses, int Confidence)
{
    public double RevenueAccuracy => Forecasting.Accuracy(ForecastRevenue, ActualRevenue);

    public double ExpensesAccuracy => Forecasting.Accuracy(ForecastExpenses, ActualExpenses);
}

/// <summary>
/// Local forecasting: monthly history, four methods (linear trend, trend with seasonal pattern, same month last year
/// with growth, three-month average) blended with weights inverse to each method's error on the history itself; a
/// confidence range from the blend's past errors, and a confidence score that also weighs how much history there is.
/// </summary>
public static class Forecasting
{
    private const int BacktestMonths = 6;

    /// <summary>100% − |forecast − actual| / actual, never below 0.</summary>
    public static double Accuracy(double forecast, double actual) =>
        actual == 0 ? (forecast == 0 ? 100 : 0) : Math.Max(0, 100 - Math.Abs(forecast - actual) / Math.Abs(actual) * 100);

    /// <summary>The complete months from the first record up to the month before <paramref name="today"/>.</summary>
    public static List<MonthFigures> History(CompanyData data, DateTime today)
    {
        // The range starts at the earliest record of either kind, counted or not, so the first
        // months may show zero.
        var dates = data.Revenues.Select(r => r.Date).Concat(data.Expenses.Select(e => e.Date)).ToList();
        var months = new List<MonthFigures>();
        if (dates.Count == 0)
            return months;
        // The current month is partial and is left out.
        var end = new DateTime(today.Year, today.Month, 1);
        for (var m = new DateTime(dates.Min().Year, dates.Min().Month, 1); m < end; m = m.AddMonths(1))
        {
            var month = m;
            bool In(DateTime d) => d.Year == month.Year && d.Month == month.Month;
            var revenues = data.Revenues.Where(r => r.IsCounted && In(r.Date)).ToList();
            // Customers is the number of distinct customer ids on the month's counted revenues.
            months.Add(new MonthFigures(m, (double)revenues.Sum(r => r.Total), (double)data.Expenses.Where(e => e.IsCounted && In(e.Date)).Sum(e => e.Total),
                revenues.Select(r => r.CustomerId).Distinct().Count()));
        }
        return months;
    }

    /// <summary>
    /// The weights in Predict are indexed in this order.
    /// </summary>
    private static readonly Func<double[], int, double>[] Methods = [LinearTrend, SeasonalTrend, SameMonthLastYear, RecentAverage];

    /// <summary>Forecasts the value after <paramref name="history"/> (monthly, oldest first); null with fewer than 3 months.</summary>
    public static Forecast? Predict(double[] history)
    {
        var n = history.Length;
        // Every test forecast below is made from at least three months.
        if (n < 3)
            return null;
        // Each method's accuracy on the last months of the history, each forecast made from the months before it.
        var tests = Enumerable.Range(Math.Max(3, n - BacktestMonths), n - Math.Max(3, n - BacktestMonths)).ToArray();
        // Weight = 1 / (101 − mean accuracy). 90% gives 1/11 and 60% gives 1/41, so the first
        // counts about 3.7 times as much. The 101 keeps the divisor positive at 100%. With no
        // tests, every method weighs 1.
        var weights = Methods.Select(method => tests.Length == 0 ? 1 : 1 / (101 - tests.Average(t => Accuracy(method(history[..t], t), history[t])))).ToArray();
        // Blends of shorter prefixes below keep the weights taken from the whole history.
        double Blend(double[] h) => Methods.Select((method, i) => method(h, h.Length) * weights[i]).Sum() / weights.Sum();

        var value = Math.Max(0, Blend(history));
        var errors = tests.Select(t => Blend(history[..t]) - history[t]).ToArray();
        // ±1.28 root-mean-square errors covers about 80% of a normal spread. With fewer than two
        // test errors, the range is ±25% of the value.
        var spread = errors.Length > 1 ? Math.Sqrt(errors.Average(e => e * e)) * 1.28 : Math.Abs(value) * 0.25;
        // With no tests, the accuracy is a neutral 50.
        var accuracy = tests.Length == 0 ? 50 : tests.Average(t => Accuracy(Blend(history[..t]), history[t]));
        // The score is scaled down under a year of history: 90% accuracy on 6 months gives 45.
        var confidence = (int)Math.Round(accuracy * Math.Min(1, n / 12.0));

        // The year-over-year slope needs 13 months or more.
        var slope = n >= 13 ? YearOverYearSlope(history) : Slope(history);
        var mean = history.Average();
        // The trend is Stable when the yearly change is under 5% of the mean. A mean of 1,000 with
        // a slope of 4 a month (48 a year, 4.8%) is Stable.
        var trend = mean == 0 || Math.Abs(slope * 12 / mean) < 0.05 ? ForecastTrend.Stable : slope > 0 ? ForecastTrend.Growing : ForecastTrend.Declining;
        // Low is floored at zero; high is not capped.
        return new Forecast(value, Math.Max(0, value - spread), value + spread, Math.Clamp(confidence, 0, 100), trend, IsSeasonal(history));
    }

    /// <summary>Forecasts of revenue and expenses for each of the last months (up to six) made from the months before it.</summary>
    public static List<PastPrediction> Backtest(List<MonthFigures> history)
    {
        var result = new List<PastPrediction>();
        // Each prediction is made from at least six months, so Predict never returns null here.
        // With six months or fewer, the list is empty.
        for (var t = Math.Max(6, history.Count - BacktestMonths); t < history.Count; t++)
        {
            var revenue = Predict(history.Take(t).Select(m => m.Revenue).ToArray())!;
            var expenses = Predict(history.Take(t).Select(m => m.Expenses).ToArray())!;
            // Integer division rounds the mean confidence down.
            result.Add(new PastPrediction(history[t].Month, false, revenue.Value, history[t].Revenue, expenses.Value, history[t].Expenses,
                (revenue.Confidence + expenses.Confidence) / 2));
        }
        return result;
    }

    /// <summary>The live predictions whose month has passed, with that month's actual figures.</summary>
    public static List<PastPrediction> CheckLive(IEnumerable<StoredPrediction> predictions, List<MonthFigures> history) =>
        predictions.Select(p => (p, actual: history.FirstOrDefault(m => m.Month == p.Period)))
            .Where(x => x.actual != null)
            .Select(x => new PastPrediction(x.p.Period, true, x.p.Revenue, x.actual!.Revenue, x.p.Expenses, x.actual.Expenses, x.p.Confidence))
            .ToList();

    private static double LinearTrend(double[] h, int at)
    {
        var slope = Slope(h);
        // This is the least-squares line through the months, read at index at; at = h.Length is
        // the month after the last.
        return h.Average() + slope * (at - (h.Length - 1) / 2.0);
    }

    /// <summary>
    /// The trend from the year-over-year change (a season does not bias it), plus where this calendar month has sat
    /// against that trend in past years.
    /// </summary>
    private static double SeasonalTrend(double[] h, int at)
    {
        // Under 13 months there is no year-over-year change, so this falls back to the plain
        // trend.
        if (h.Length < 13)
            return LinearTrend(h, at);
        var slope = YearOverYearSlope(h);
        // The offset averages every past month 12, 24… months before at, each with the trend taken
        // off.
        return slope * at + Enumerable.Range(0, h.Length).Where(i => (at - i) % 12 == 0).Average(i => h[i] - slope * i);
    }

    /// <summary>The monthly change, from each month against the same month a year before.</summary>
    private static double YearOverYearSlope(double[] h) => Enumerable.Range(12, h.Length - 12).Average(i => h[i] - h[i - 12]) / 12;

    private static double SameMonthLastYear(double[] h, int at)
    {
        if (h.Length < 13)
            return RecentAverage(h, at);
        // at is always h.Length, so this is the same month a year earlier.
        var lastYear = h[at - 12];
        // Growth is the last 12 months' total over the total of the 12 before: 120,000 against
        // 100,000 gives 1.2. It is used only from 24 months on; the 1e-9 floor keeps the divisor
        // above zero.
        var growth = h[^12..].Sum() / Math.Max(1e-9, h[^Math.Min(24, h.Length)..^12].Average() * 12);
        return lastYear * (h.Length >= 24 ? growth : 1);
    }

    /// <summary>
    /// at is not used.
    /// </summary>
    private static double RecentAverage(double[] h, int at) => h[^Math.Min(3, h.Length)..].Average();

    private static double Slope(double[] h)
    {
        var n = h.Length;
        // Fewer than two points have no slope; this also keeps the divisor off zero.
        if (n < 2)
            return 0;
        var xMean = (n - 1) / 2.0;
        var yMean = h.Average();
        return Enumerable.Range(0, n).Sum(i => (i - xMean) * (h[i] - yMean)) / Enumerable.Range(0, n).Sum(i => (i - xMean) * (i - xMean));
    }

    /// <summary>Whether the same calendar months sit on the same side of the trend year after year (two years needed).</summary>
    private static bool IsSeasonal(double[] h)
    {
        if (h.Length < 24)
            return false;
        var slope = Slope(h);
        var residuals = h.Select((v, i) => v - (h.Average() + slope * (i - (h.Length - 1) / 2.0))).ToArray();
        // Positions run by i % 12 from the first month of the history, not by calendar month.
        var seasonal = Enumerable.Range(0, 12).Select(m => residuals.Where((_, i) => i % 12 == m).Average()).ToArray();
        var noise = residuals.Select((r, i) => r - seasonal[i % 12]).ToArray();
        // The history counts as seasonal when the monthly pattern's variance is more than twice
        // the variance of what is left.
        return seasonal.Average(s => s * s) > 2 * noise.Average(e => e * e);
    }
}
