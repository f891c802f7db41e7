/*
 * Lays out an invoice or quote on letter-size pages with SkiaSharp and returns the pages as one
 * tall PNG or as a multi-page PDF. FromInvoice, FromQuote and Sample build the Document record.
 * Both render methods then call Draw once per page, which paints the header, the customer block
 * and that page's slice of lines. The totals and notes go on the last page only. Pages is the one
 * place the page count is worked out, so the image size, the page loops and Draw's last-page check
 * all agree.
 */
using SkiaSharp;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Common;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Quotes;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Localization;

namespace ZentaVia.Services;

/// <summary>
/// Draws an invoice or quote (letter-size pages) in a template's colours and logo, as a PNG image (the pages one under
/// the other) or a PDF. Each page holds up to <see cref="LinesPerPage"/> lines; the totals are under the last ones.
/// </summary>
public static class InvoiceRenderer
{
    public const float PageWidth = 612, PageHeight = 792;
    public const int LinesPerPage = 18;

    /// <summary>
    /// Rounds up and never drops below one page: 0 or 18 lines give 1 page, and 19 lines give 2.
    /// </summary>
    private static int Pages(Document document) => Math.Max(1, (document.Lines.Count + LinesPerPage - 1) / LinesPerPage);

    /// <summary>What a page shows: the document's title, number, dates, customer and lines.</summary>
    public record Document(string Kind, string Title, string Number, DateTime Date, string DateLabel, DateTime DueDate, string DueLabel,
        string CustomerName, string CustomerEmail, string CustomerAddress, IReadOnlyList<LineItem> Lines, decimal TaxRate,
        decimal Paid, string Notes);

    public static Document FromInvoice(CompanyData data, Invoice invoice) =>
        For(data, invoice.CustomerId, "Invoice", invoice.Id, invoice.IssueDate, "Issue date", invoice.DueDate, "Due date", invoice.LineItems, invoice.TaxRate, invoice.AmountPaid, invoice.Notes);

    /// <summary>
    /// A quote passes 0 as paid, so its page never shows the Paid or Balance due rows.
    /// </summary>
    public static Document FromQuote(CompanyData data, Quote quote) =>
        For(data, quote.CustomerId, "Quote", quote.Id, quote.Date, "Date", quote.ExpiryDate, "Valid until", quote.LineItems, quote.TaxRate, 0, quote.Notes);

    private static Document For(CompanyData data, string customerId, string kind, string number, DateTime date, string dateLabel, DateTime dueDate,
        string dueLabel, IReadOnlyList<LineItem> lines, decimal taxRate, decimal paid, string notes)
    {
        // A customer id that matches no customer leaves the name, e-mail and address empty instead
        // of failing.
        var customer = data.Customers.FirstOrDefault(c => c.Id == customerId);
        // The title is the kind in upper case before translation, so it is looked up as its own
        // text.
        return new Document(kind.Translate(), kind.ToUpperInvariant().Translate(), number, date, dateLabel.Translate(), dueDate, dueLabel.Translate(),
            customer?.Name ?? "", customer?.Email ?? "", customer?.Address ?? "", lines, taxRate, paid, notes);
    }

    /// <summary>A made-up invoice for showing what a template looks like.</summary>
    public static Document Sample() => new("Invoice".Translate(), "INVOICE".Translate(), "INV-001", DateTime.Today, "Issue date".Translate(), DateTime.Today.AddDays(30),
        "Due date".Translate(), "Sample Customer", "customer@example.com", "1 Main Street",
        [new LineItem { Description = "Consulting", Quantity = 10, UnitPrice = 120 }, new LineItem { Description = "Materials", Quantity = 3, UnitPrice = 45 }],
        13, 0, "");

    /// <summary>The pages, or the top of the last one down to <paramref name="height"/>, as a PNG.</summary>
    public static byte[] RenderPng(CompanyData data, Document document, InvoiceTemplate template, float scale = 1, float height = PageHeight)
    {
        // Every page but the last is full height, the last is cut to height, and all of it is
        // multiplied by scale. For example, 20 lines at scale 2 and height 400 give 2 pages and a
        // 1224 by 2384 image.
        var info = new SKImageInfo((int)(PageWidth * scale), (int)((PageHeight * (Pages(document) - 1) + height) * scale));
        using var surface = SKSurface.Create(info);
        surface.Canvas.Scale(scale);
        // Because scaling is applied first, each Translate after a page moves down by one unscaled
        // page height.
        for (var page = 0; page < Pages(document); page++, surface.Canvas.Translate(0, PageHeight))
            Draw(surface.Canvas, data, document, template, page);
        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    public static byte[] RenderPdf(CompanyData data, Document document, InvoiceTemplate template)
    {
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            for (var page = 0; page < Pages(document); page++)
            {
                Draw(pdf.BeginPage(PageWidth, PageHeight), data, document, template, page);
                pdf.EndPage();
            }
            // The document is closed before the stream is read, so ToArray gets the finished PDF.
            pdf.Close();
        }
        return stream.ToArray();
    }

    private static void Draw(SKCanvas canvas, CompanyData data, Document doc, InvoiceTemplate template, int page)
    {
        var currency = data.Settings.Localization.Currency;
        string Money(decimal amount) => CurrencyInfo.FormatAmount(amount, currency);
        // A colour text that does not parse falls back to black instead of throwing.
        SKColor Color(string hex) => SKColor.TryParse(hex, out var c) ? c : SKColors.Black;
        using var typeface = SKTypeface.FromFamilyName("Inter") ?? SKTypeface.Default;
        using var font = new SKFont(typeface, 11);
        // The typeface, font and paint are shared by every Text and Fill call, which set colour,
        // size and weight before each draw.
        using var paint = new SKPaint { IsAntialias = true };
        void Text(string text, float x, float y, SKColor color, float size = 11, SKTextAlign align = SKTextAlign.Left, bool bold = false)
        {
            (paint.Color, font.Size, font.Embolden) = (color, size, bold);
            canvas.DrawText(text, x, y, align, font, paint);
        }
        void Fill(SKRect rect, SKColor color)
        {
            paint.Color = color;
            canvas.DrawRect(rect, paint);
        }
        var (text, secondary, accent) = (Color(template.TextColor), Color(template.SecondaryColor), Color(template.AccentColor));

        Fill(new SKRect(0, 0, PageWidth, PageHeight), SKColors.White);
        Fill(new SKRect(0, 0, PageWidth, 110), Color(template.HeaderColor));
        Fill(new SKRect(0, PageHeight - 8, PageWidth, PageHeight), Color(template.HeaderColor));
        var left = 48f;
        // The template's logo takes precedence over the company's. It is base64 image data, and
        // the header text moves right to 124 only when the image decodes.
        if ((template.Logo ?? data.Settings.Company.Logo) is { Length: > 0 } logo)
        {
            // Bad base64 is caught, and an image that cannot be decoded comes back null, so in
            // either case the header is drawn without a logo.
            try
            {
                using var bitmap = SKBitmap.Decode(Convert.FromBase64String(logo));
                if (bitmap != null)
                {
                    canvas.DrawBitmap(bitmap, new SKRect(48, 25, 108, 85));
                    left = 124;
                }
            }
            catch (FormatException)
            {
            }
        }
        var company = data.Settings.Company;
        Text(company.Name, left, 52, SKColors.White, 18, bold: true);
        Text(string.Join("  ", new[] { company.Email, company.Phone }.Where(s => s.Length > 0)), left, 74, SKColors.White, 10);
        Text(doc.Title, PageWidth - 48, 60, SKColors.White, 24, SKTextAlign.Right, true);

        Text("Bill to".Translate(), 48, 150, secondary, 10);
        Text(doc.CustomerName, 48, 168, text, 13, bold: true);
        Text(doc.CustomerEmail, 48, 184, text, 10);
        Text(doc.CustomerAddress, 48, 198, text, 10);
        var y = 150f;
        // The three right-hand rows start at 150 and step down by 18, level with the customer
        // block.
        foreach (var (label, value) in new[] { ("Number".Translate(), doc.Number), (doc.DateLabel, DateFormatService.Format(doc.Date)), (doc.DueLabel, DateFormatService.Format(doc.DueDate)) })
        {
            Text(label, 420, y, secondary, 10);
            Text(value, PageWidth - 48, y, text, 10, SKTextAlign.Right, true);
            y += 18;
        }

        y = 240;
        Fill(new SKRect(40, y, PageWidth - 40, y + 26), accent);
        Text("Description".Translate(), 48, y + 17, text, 10, bold: true);
        Text("Qty".Translate(), 360, y + 17, text, 10, SKTextAlign.Right, true);
        Text("Price".Translate(), 460, y + 17, text, 10, SKTextAlign.Right, true);
        Text("Amount".Translate(), PageWidth - 48, y + 17, text, 10, SKTextAlign.Right, true);
        // Line baselines start at 286 and step by 22, so on a full page of 18 lines the last one
        // sits at 660.
        y += 46;
        foreach (var line in doc.Lines.Skip(page * LinesPerPage).Take(LinesPerPage))
        {
            Text(line.Description, 48, y, text);
            Text(line.Quantity.ToString("0.##"), 360, y, text, align: SKTextAlign.Right);
            Text(Money(line.UnitPrice), 460, y, text, align: SKTextAlign.Right);
            Text(Money(line.Total), PageWidth - 48, y, text, align: SKTextAlign.Right);
            y += 22;
        }
        // Pages before the last stop here, so the totals and notes appear only once.
        if (page < Pages(doc) - 1)
        {
            Text("Continued on the next page".Translate(), PageWidth - 48, y + 10, secondary, 10, SKTextAlign.Right);
            return;
        }

        // The totals cover all of the document's lines, not just this page's.
        var subtotal = doc.Lines.Sum(l => l.Total);
        // Tax is rounded to cents once, and the total adds it to the subtotal. The sample's 1,335
        // at 13% gives 173.55 in tax and 1,508.55 in total.
        var tax = Math.Round(subtotal * doc.TaxRate / 100m, 2);
        y += 10;
        // Draws a 1-point rule just above the totals.
        Fill(new SKRect(340, y - 14, PageWidth - 40, y - 13), secondary);
        y += 8;
        var totals = new List<(string, decimal)> { ("Subtotal".Translate(), subtotal), ("Tax ({0}%)".TranslateFormat(doc.TaxRate.ToString("0.##")), tax), ("Total".Translate(), subtotal + tax) };
        if (doc.Paid > 0)
            totals.AddRange([("Paid".Translate(), doc.Paid), ("Balance due".Translate(), subtotal + tax - doc.Paid)]);
        foreach (var (label, amount) in totals)
        {
            Text(label, 360, y, secondary, 11);
            // Only the Total row is bold, matched by its translated label.
            Text(Money(amount), PageWidth - 48, y, text, 11, SKTextAlign.Right, label == "Total".Translate());
            y += 20;
        }
        if (doc.Notes.Length > 0)
            Text(doc.Notes, 48, y + 30, secondary, 10);
    }
}
