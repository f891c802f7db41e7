using SkiaSharp;

namespace ZentaVia.Core.Services;

/// <summary>A plain PDF of text lines and table rows on Letter pages, written with SkiaSharp; a new page starts when one is full.</summary>
public sealed class SimplePdf : IDisposable
{
    /// <summary>
    /// Letter size in points (8.5 by 11 inches at 72 points per inch), with a 48-point margin on
    /// every side.
    /// </summary>
    private const float Width = 612, Height = 792, Margin = 48;
    private readonly SKFileWStream _stream;
    private readonly SKDocument _document;
    private readonly SKFont _font = new(SKTypeface.FromFamilyName("DejaVu Sans") ?? SKTypeface.Default, 10);
    private readonly SKFont _bold = new(SKTypeface.FromFamilyName("DejaVu Sans", SKFontStyle.Bold) ?? SKTypeface.Default, 10);
    private readonly SKPaint _paint = new() { Color = SKColors.Black, IsAntialias = true };
    private SKCanvas? _canvas;
    private float _y;

    public SimplePdf(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _stream = new SKFileWStream(path);
        _document = SKDocument.CreatePdf(_stream);
    }

    /// <summary>Starts a new page.</summary>
    public void NewPage()
    {
        if (_canvas != null)
            _document.EndPage();
        _canvas = _document.BeginPage(Width, Height);
        _y = Margin;
    }

    /// <summary>A line of text; size 10 is body text.</summary>
    public void Text(string text, float size = 10, bool bold = false)
    {
        var font = bold ? _bold : _font;
        // The two fonts are shared, so each call sets its size; after an 18-point heading, Row
        // puts the font back to 10.
        font.Size = size;
        // Each line takes 1.6 times its size: a 10-point line moves down 16 points, the same
        // height as a table row.
        Room(size * 1.6f);
        _canvas!.DrawText(text, Margin, _y + size, font, _paint);
        _y += size * 1.6f;
    }

    /// <summary>A table row: each cell at its column's left edge (points from the margin); numbers right-aligned to the next edge.</summary>
    public void Row(float[] columns, bool bold, params string[] cells)
    {
        var font = bold ? _bold : _font;
        font.Size = 10;
        Room(16);
        for (var i = 0; i < cells.Length; i++)
        {
            // Numbers end 8 points before the next column's edge. The last column ends at the
            // right margin, 612 - 96 = 516 points from the left margin.
            var right = i + 1 < columns.Length ? columns[i + 1] - 8 : Width - 2 * Margin;
            var x = IsNumber(cells[i]) ? right - font.MeasureText(cells[i]) : columns[i];
            _canvas!.DrawText(cells[i], Margin + x, _y + 10, font, _paint);
        }
        _y += 16;
    }

    /// <summary>A horizontal rule, and some space.</summary>
    public void Rule()
    {
        Room(10);
        _canvas!.DrawLine(Margin, _y + 4, Width - Margin, _y + 4, _paint);
        _y += 10;
    }

    /// <summary>An amount (digits, separators, a currency sign, a leading minus); dates are not.</summary>
    private static bool IsNumber(string text) => text.Any(char.IsDigit) && text.All(c => char.IsDigit(c) || ",.$-()CA ".Contains(c)) && text.LastIndexOf('-') <= 0;

    private void Room(float needed)
    {
        // The first drawing call opens the first page, so callers need not call NewPage.
        if (_canvas == null || _y + needed > Height - Margin)
            NewPage();
    }

    public void Dispose()
    {
        // A document with nothing drawn still gets one blank page, because EndPage needs an open
        // page.
        if (_canvas == null)
            NewPage();
        _document.EndPage();
        _document.Close();
        _document.Dispose();
        _stream.Dispose();
        _font.Dispose();
        _bold.Dispose();
        _paint.Dispose();
    }
}
