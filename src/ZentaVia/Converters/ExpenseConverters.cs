using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ZentaVia.Converters;

public static partial class StatusConverters
{
    /// <summary>An error message is red, any other the primary text colour.</summary>
    public static readonly IValueConverter ErrorForeground = new FuncValueConverter<bool, IBrush?>(isError => Brush(isError ? "ErrorBrush" : "TextPrimaryBrush"));
}

public static class GeneralConverters
{
    /// <summary>An amount with two decimals and no thousands separator.</summary>
    public static readonly IValueConverter FormatAmountWithoutComma =
        new FuncValueConverter<decimal, string>(amount => amount.ToString("0.00", CultureInfo.InvariantCulture));
}

public static class ReconciliationConverters
{
    /// <summary>A difference of zero is green; any other is red.</summary>
    public static readonly IValueConverter DifferenceForeground =
        new FuncValueConverter<decimal, IBrush?>(difference => StatusConverters.Brush(difference == 0 ? "SuccessBrush" : "ErrorBrush"));
}

/// <summary>Converters of the receipt viewer.</summary>
public class ReceiptViewerConverters
{
    /// <summary>An image file's path as a bitmap; not an image (a PDF, a missing file) is null.</summary>
    public static readonly IValueConverter ToBitmap = new FuncValueConverter<string?, Bitmap?>(path =>
    {
        try
        {
            return path != null && File.Exists(path) ? new Bitmap(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    });
}
