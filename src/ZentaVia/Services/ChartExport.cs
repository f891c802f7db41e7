/*
 * Turns a widget's figures into line or column series and axes. These make an 800×450 white
 * offscreen chart that can be saved as an image. The same figures become a table of string rows,
 * which SaveXlsx writes to a workbook. GoogleSheets posts those rows with a title to a configured
 * address and returns the new spreadsheetUrl. SystemOpener starts a file or address with the shell
 * or a configured opener program, and it logs a warning instead of throwing when the start fails.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using ClosedXML.Excel;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;
using ZentaVia.Core.Platform;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.Services;

/// <summary>Charts drawn from a widget's figures, saved as PNG, or written out as a table (.xlsx, Google Sheets).</summary>
public static class ChartExport
{
    /// <summary>
    /// Series take these colours in order and wrap around: the fifth series (index 4) reuses the
    /// first, since 4 % 4 = 0.
    /// </summary>
    private static readonly SKColor[] Colors = [new(0x25, 0x63, 0xEB), new(0x7C, 0x3A, 0xED), new(0x16, 0xA3, 0x4A), new(0xD9, 0x77, 0x06)];

    /// <summary>
    /// Line mode draws unfilled lines with white-centred point markers in the series colour; column
    /// mode fills the bars with that colour instead.
    /// </summary>
    public static ISeries[] Series(WidgetContent content, bool line) => (content.Series ?? []).Select((s, i) => line
        ? (ISeries)new LineSeries<double>
        {
            Name = s.Name, Values = s.Values, Fill = null, GeometrySize = 6, Stroke = new SolidColorPaint(Colors[i % Colors.Length], 2),
            GeometryStroke = new SolidColorPaint(Colors[i % Colors.Length], 2), GeometryFill = new SolidColorPaint(SKColors.White)
        }
        : new ColumnSeries<double> { Name = s.Name, Values = s.Values, Fill = new SolidColorPaint(Colors[i % Colors.Length]) }).ToArray();

    public static Axis[] XAxes(WidgetContent content) => [new Axis { Labels = content.Labels ?? [], LabelsRotation = 0, TextSize = 11 }];

    /// <summary>
    /// The Y axis is pinned at 0 unless some value is negative; then MinLimit is null and the chart
    /// picks its own minimum.
    /// </summary>
    public static Axis[] YAxes(WidgetContent content) =>
        [new Axis { TextSize = 11, MinLimit = (content.Series ?? []).Any(s => s.Values.Any(v => v < 0)) ? null : 0 }];

    public static SKCartesianChart Chart(WidgetContent content, bool line) => new()
    {
        Width = 800, Height = 450, Background = SKColors.White,
        Series = Series(content, line), XAxes = XAxes(content), YAxes = YAxes(content),
    };

    public static void SavePng(InMemorySkiaSharpChart chart, string path) => chart.SaveImage(path);

    /// <summary>The figures as rows: a header row, then one row per label (charts) or per record (tables).</summary>
    public static List<string[]> Rows(WidgetContent content)
    {
        // Table content, where Headers is set, passes through as its header row followed by its
        // rows.
        if (content.Headers != null)
            return [content.Headers, .. content.Rows ?? []];
        var series = content.Series ?? [];
        // For charts, the first header cell is blank above the label column, followed by one
        // column per series name.
        List<string[]> rows = [["", .. series.Select(s => s.Name)]];
        // Row i pairs label i with every series' i-th value in invariant form with up to two
        // decimals: 1234.5 gives "1234.5" and 2.0 gives "2". Each series needs at least as many
        // values as there are labels.
        for (var i = 0; i < (content.Labels?.Length ?? 0); i++)
            rows.Add([content.Labels![i], .. series.Select(s => s.Values[i].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture))]);
        return rows;
    }

    public static void SaveXlsx(string title, WidgetContent content, string path)
    {
        using var book = new XLWorkbook();
        // Excel limits sheet names to 31 characters, so longer titles are cut to their first 31.
        var sheet = book.AddWorksheet(title.Length > 31 ? title[..31] : title);
        var rows = Rows(content);
        // Sheet cells count from 1, hence r + 1 and c + 1. Below the header, text that parses as
        // an invariant number is stored as a number so the sheet can calculate with it; the header
        // row and other text stay as strings.
        for (var r = 0; r < rows.Count; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (r > 0 && double.TryParse(rows[r][c], System.Globalization.CultureInfo.InvariantCulture, out var number))
                    sheet.Cell(r + 1, c + 1).Value = number;
                else
                    sheet.Cell(r + 1, c + 1).Value = rows[r][c];
        sheet.Row(1).Style.Font.Bold = true;
        book.SaveAs(path);
    }
}

/// <summary>
/// Google Sheets: creates a spreadsheet from rows through the sheets service named by ZENTAVIA_GOOGLE_SHEETS_URL
/// (POST {url}/spreadsheets with the title and rows) and answers the new sheet's address.
/// </summary>
public static class GoogleSheets
{
    public static async Task<string> ExportAsync(string title, List<string[]> rows)
    {
        using var http = new HttpClient();
        // A trailing slash on the base address is trimmed, so the result always ends in a single
        // "/spreadsheets".
        var url = ApiConfig.Setting("GOOGLE_SHEETS_URL", "https://sheets.googleapis.com/v4").TrimEnd('/') + "/spreadsheets";
        var body = new StringContent(System.Text.Json.JsonSerializer.Serialize(new { title, rows }), System.Text.Encoding.UTF8, "application/json");
        var response = await http.PostAsync(url, body);
        // A failure status throws HttpRequestException here, before the body is read.
        response.EnsureSuccessStatusCode();
        var created = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>();
        // The reply must be a JSON object of string values that contains spreadsheetUrl.
        return created!["spreadsheetUrl"];
    }
}

/// <summary>Opens an address or file with the system's opener (ZENTAVIA_OPENER names another program).</summary>
public static class SystemOpener
{
    public static void Open(string target)
    {
        // The fallback passed is empty on Windows, "open" on macOS and "xdg-open" elsewhere.
        var opener = ApiConfig.Setting("OPENER", OperatingSystem.IsWindows() ? "" : OperatingSystem.IsMacOS() ? "open" : "xdg-open");
        // An empty opener hands the target itself to the shell. Otherwise the opener program
        // starts with the target as its one argument, so spaces in the target need no quoting.
        var start = opener.Length == 0 ? new ProcessStartInfo(target) { UseShellExecute = true } : new ProcessStartInfo(opener, [target]);
        try
        {
            // Only this process handle is disposed; the started program keeps running on its own.
            Process.Start(start)?.Dispose();
        }
        catch (Exception ex)
        {
            App.ErrorLogger.LogWarning($"Could not open {target}: {ex.Message}", "SystemOpener");
        }
    }
}
