using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ZentaVia.Converters;

/// <summary>The colours of a status badge, by the status text.</summary>
public static partial class StatusConverters
{
    public static readonly IValueConverter TransactionStatusBackground = new FuncValueConverter<string?, IBrush?>(Background);

    public static readonly IValueConverter TransactionStatusForeground = new FuncValueConverter<string?, IBrush?>(Foreground);

    public static readonly IValueConverter InvoiceStatusBackground = TransactionStatusBackground;

    public static readonly IValueConverter InvoiceStatusForeground = TransactionStatusForeground;

    public static IBrush? Background(string? status) => Brush(Tone(status) + "LightBrush");

    public static IBrush? Foreground(string? status) => Brush(Tone(status) + "Brush");

    public static readonly IValueConverter RentalItemStatusBackground = new FuncValueConverter<string?, IBrush?>(s => Brush(RentalTone(s) + "LightBrush"));

    public static readonly IValueConverter RentalItemStatusForeground = new FuncValueConverter<string?, IBrush?>(s => Brush(RentalTone(s) + "Brush"));

    private static string RentalTone(string? status) => status switch { "Available" => "Success", "Rented Out" => "Warning", _ => "Error" };

    private static string Tone(string? status) => status switch
    {
        "Completed" or "Paid" or "Accepted" or "Confirmed" => "Success",
        "Pending" or "Partially Paid" or "Expired" => "Warning",
        "Lost/Damaged" or "Overdue" or "Cancelled" or "Declined" => "Error",
        "Returned" or "Invoiced" or "Sent" or "Refunded" => "Info",
        _ => "Primary"
    };

    /// <summary>The theme brush with this key.</summary>
    public static IBrush? Brush(string key) =>
        Application.Current?.TryGetResource(key, Application.Current.ActualThemeVariant, out var brush) == true ? brush as IBrush : null;

    public static readonly IValueConverter ItemTypeBadgeBackground =
        new FuncValueConverter<string?, IBrush?>(type => Brush(type == "Service" ? "InfoLightBrush" : "PrimaryLightBrush"));

    public static readonly IValueConverter ItemTypeBadgeForeground =
        new FuncValueConverter<string?, IBrush?>(type => Brush(type == "Service" ? "InfoTextBrush" : "PrimaryBrush"));
}

/// <summary>A base64 PNG or JPG as an image; null when empty or not an image.</summary>
public class Base64ToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        try
        {
            return value is string { Length: > 0 } text ? new Bitmap(new MemoryStream(System.Convert.FromBase64String(text))) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A colour written as hex (#RRGGBB) as a brush; transparent when it is not a colour.</summary>
public class HexToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Color.TryParse(value as string, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
