/*
 * Lays a ReportDocument out on fixed-size pages and draws them with SkiaSharp. Paginate decides
 * which lines each page holds and whether the chart goes on the last page or on a page of its own.
 * WritePdf and RenderPages both paginate the same way and pass each page to DrawPage, so the PDF
 * and the preview images match page for page. DrawPage draws the header, the column titles, each
 * line through DrawRow and the page number. DrawChart has LiveCharts render the bars to an image
 * that is then placed on the page.
 */
using Avalonia.Media.Imaging;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;
using ZentaVia.Core.Models.Reports;

namespace ZentaVia.Services;

/// <summary>
/// Draws a report with SkiaSharp: the same pages as images for the preview and as a PDF (SKDocument). Each page has the
/// company, title and period, the column headers and as many lines as fit; a report's chart (drawn by LiveCharts) follows
/// its last line, on a page of its own when it does not fit.
/// </summary>
public static class ReportRenderer
{
    /// <summary>
    /// All sizes are in points. The header area and row height set how many lines fit on a page,
    /// and the chart needs its own height plus one row of gap.
    /// </summary>
    private const float Margin = 48, HeaderHeight = 96, RowHeight = 17, ChartHeight = 240;

    public record Page(IReadOnlyList<ReportLine> Lines, bool HasChart);

    public static SKSize PageSize(ReportPageSize size, ReportOrientation orientation)
    {
        // A4 is 595×842 points; any other size gets 612×792.
        var page = size == ReportPageSize.A4 ? new SKSize(595, 842) : new SKSize(612, 792);
        // Landscape swaps width and height.
        return orientation == ReportOrientation.Landscape ? new SKSize(page.Height, page.Width) : page;
    }

    public static List<Page> Paginate(ReportDocument report, SKSize size, bool includeChart)
    {
        // A4 portrait gives (842 - 96 - 96) / 17 = 38.2, so 38 lines per page.
        var perPage = (int)((size.Height - 2 * Margin - HeaderHeight) / RowHeight);
        // A report with no lines still gets one empty page, so the header and any chart are drawn.
        var pages = report.Lines.Chunk(perPage).Select(lines => new Page(lines, false)).DefaultIfEmpty(new Page([], false)).ToList();
        if (includeChart && report.Chart is { Bars.Count: > 0 })
        {
            // The chart goes on the last page only if the free rows cover its height plus one gap
            // row. On A4 portrait, 22 lines leave (38 - 22) × 17 = 272 ≥ 257 points, while 23
            // lines leave 255 and push the chart onto a new page.
            if ((perPage - pages[^1].Lines.Count) * RowHeight >= ChartHeight + RowHeight)
                pages[^1] = pages[^1] with { HasChart = true };
            else
                pages.Add(new Page([], true));
        }
        return pages;
    }

    public static void WritePdf(ReportDocument report, SKSize size, bool includeChart, Stream stream)
    {
        using var pdf = SKDocument.CreatePdf(stream);
        var pages = Paginate(report, size, includeChart);
        for (var i = 0; i < pages.Count; i++)
        {
            // Every page is begun and ended in order. The page index and count are passed so the
            // footer can show "n / count".
            DrawPage(pdf.BeginPage(size.Width, size.Height), report, size, pages[i], i, pages.Count);
            pdf.EndPage();
        }
        // Close finishes the PDF in the stream; the stream itself is not closed here.
        pdf.Close();
    }

    /// <summary>One image per page, at <paramref name="scale"/> pixels per point.</summary>
    public static List<Bitmap> RenderPages(ReportDocument report, SKSize size, bool includeChart, float scale = 1.5f)
    {
        var pages = Paginate(report, size, includeChart);
        return pages.Select((page, i) =>
        {
            // At the default scale of 1.5, an A4 portrait page becomes an 892×1263 pixel bitmap.
            using var bitmap = new SKBitmap((int)(size.Width * scale), (int)(size.Height * scale));
            // The canvas is disposed before encoding, so all drawing is done before the PNG is
            // written.
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Scale(scale);
                DrawPage(canvas, report, size, page, i, pages.Count);
            }
            using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return new Bitmap(png.AsStream());
        }).ToList();
    }

    private static void DrawPage(SKCanvas canvas, ReportDocument report, SKSize size, Page page, int index, int count)
    {
        canvas.Clear(SKColors.White);
        using var regular = new SKFont(SKTypeface.Default, 10);
        // Falls back to the default typeface when no bold face is found.
        using var bold = new SKFont(SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default, 10);
        using var title = new SKFont(bold.Typeface, 18);
        using var ink = new SKPaint { Color = new SKColor(0x1F, 0x29, 0x37), IsAntialias = true };
        using var grey = new SKPaint { Color = new SKColor(0x6B, 0x72, 0x80), IsAntialias = true };
        using var rule = new SKPaint { Color = new SKColor(0xD1, 0xD5, 0xDB), StrokeWidth = 0.8f };
        var width = size.Width - 2 * Margin;

        canvas.DrawText(report.Company, Margin, Margin + 10, regular, grey);
        canvas.DrawText(report.Title, Margin, Margin + 34, title, ink);
        canvas.DrawText(report.Period, Margin, Margin + 52, regular, grey);
        // The column headers sit 20 points above the bottom of the header area, and the first line
        // is drawn one row plus 2 points lower.
        var y = Margin + HeaderHeight - 20;
        DrawRow(canvas, report.Columns.Select(c => c.Header).ToArray(), report.Columns, Margin, y, width, bold, grey);
        canvas.DrawLine(Margin, y + 5, Margin + width, y + 5, rule);
        y += RowHeight + 2;
        foreach (var line in page.Lines)
        {
            // A total gets a rule above it, from the end of the first column to the right edge, so
            // it underlines only the amount columns.
            if (line.Style == LineStyle.Total)
                canvas.DrawLine(Margin + width * report.Columns[0].Width, y - RowHeight + 5, Margin + width, y - RowHeight + 5, rule);
            // Normal lines are indented 8 points and drawn in the regular font. Headings and
            // totals sit at the margin in bold.
            DrawRow(canvas, line.Cells, report.Columns, line.Style == LineStyle.Normal ? Margin + 8 : Margin, y, width,
                line.Style == LineStyle.Normal ? regular : bold, ink);
            y += RowHeight;
        }
        if (page.HasChart && report.Chart != null)
            DrawChart(canvas, report.Chart, Margin, y + RowHeight, width, ChartHeight);
        var footer = $"{index + 1} / {count}";
        // The page number is right-aligned at the right margin, half a margin above the bottom
        // edge.
        canvas.DrawText(footer, size.Width - Margin - regular.MeasureText(footer), size.Height - Margin / 2, regular, grey);
    }

    private static void DrawRow(SKCanvas canvas, string[] cells, IReadOnlyList<ReportColumn> columns, float left, float y, float width, SKFont font, SKPaint paint)
    {
        // Columns are placed from the margin; `left` moves only the first cell's text.
        var x = Margin;
        for (var i = 0; i < columns.Count && i < cells.Length; i++)
        {
            var columnWidth = width * columns[i].Width;
            var text = cells[i];
            // A first cell whose other cells are all empty may use the full width. Any other cell
            // must fit its column less 6 points. Too-long text loses two characters and gains an
            // ellipsis on each pass, so it shrinks by one character at a time.
            while (text.Length > 1 && font.MeasureText(text) > (i == 0 && cells.Skip(1).All(c => c == "") ? width : columnWidth - 6))
                text = text[..^2] + "…";
            // Amount columns are right-aligned to the column's end; other cells start at the
            // column's left edge.
            var textX = columns[i].IsAmount ? x + columnWidth - font.MeasureText(text) : i == 0 ? left : x;
            canvas.DrawText(text, textX, y, font, paint);
            x += columnWidth;
        }
    }

    /// <summary>The chart's bars, drawn by LiveCharts onto the page.</summary>
    private static void DrawChart(SKCanvas canvas, ReportChart chart, float x, float y, float width, float height)
    {
        var labels = chart.Bars.Select(b => b.Label).ToArray();
        var values = chart.Bars.Select(b => (double)b.Value).ToArray();
        // The chart is rendered at twice the target size and scaled into the rectangle.
        var image = new SKCartesianChart
        {
            Width = (int)width * 2, Height = (int)height * 2, Background = SKColors.White,
            Title = new LiveChartsCore.SkiaSharpView.VisualElements.LabelVisual { Text = chart.Title, TextSize = 26, Paint = new SolidColorPaint(SKColors.DimGray) },
            Series = [new ColumnSeries<double> { Values = values, Fill = new SolidColorPaint(new SKColor(0x25, 0x63, 0xEB)) }],
            XAxes = [new Axis { Labels = labels, TextSize = 18, LabelsRotation = labels.Length > 5 ? 30 : 0 }],
            YAxes = [new Axis { TextSize = 18, MinLimit = values.Append(0).Min() }],
        }.GetImage();
        // The chart image is stretched to exactly width × height points at (x, y).
        canvas.DrawImage(image, new SKRect(x, y, x + width, y + height));
    }
}
