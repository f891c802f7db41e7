using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;

namespace ZentaVia.Converters;

public static class BoolConverters
{
    /// <summary>A bottom rule under a table header when true.</summary>
    public static readonly IValueConverter ToHeaderBorderThickness =
        new FuncValueConverter<bool, Thickness>(show => show ? new Thickness(0, 0, 0, 1) : default);

    public static readonly IValueConverter ToScrollBarVisibility =
        new FuncValueConverter<bool, ScrollBarVisibility>(show => show ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
}

public static class IntConverters
{
    public static readonly IValueConverter IsPositive = new FuncValueConverter<int, bool>(value => value > 0);
}

/// <summary>Shows a text value in the current language.</summary>
public class TranslateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? null : Localization.LocalizationService.Translate(value.ToString() ?? "");

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
