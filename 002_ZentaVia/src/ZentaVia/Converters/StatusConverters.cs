using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZentaVia.Converters;

/// <summary>The colours of a status badge, by the status text.</summary>
public static partial class StatusConverters
{
    public static readonly IValueConverter TransactionStatusBackground = new FuncValueConverter<string?, IBrush?>(s => Brush(Tone(s) + "LightBrush"));

    public static readonly IValueConverter TransactionStatusForeground = new FuncValueConverter<string?, IBrush?>(s => Brush(Tone(s) + "Brush"));

    private static string Tone(string? status) => status switch
    {
        "Completed" or "Paid" => "Success",
        "Pending" => "Warning",
        "Lost/Damaged" or "Overdue" or "Cancelled" => "Error",
        "Returned" or "Invoiced" => "Info",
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
