using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Data.Converters;
using ZentaVia.Localization;

namespace ZentaVia.Converters;

public static class BoolConverters
{
    /// <summary>The error colour when true, else the tertiary text colour.</summary>
    public static readonly IValueConverter ToErrorOrTertiaryBrush =
        new FuncValueConverter<bool, Avalonia.Media.IBrush?>(error => StatusConverters.Brush(error ? "ErrorBrush" : "TextTertiaryBrush"));
    /// <summary>One of two numbers by the value; the parameter is "valueIfTrue,valueIfFalse".</summary>
    public static readonly IValueConverter ToHeight = new FuncValueConverter<bool, string?, double>((value, parameter) =>
        double.Parse((parameter ?? "0,0").Split(',')[value ? 0 : 1], System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A bottom rule under a table header when true.</summary>
    public static readonly IValueConverter ToHeaderBorderThickness =
        new FuncValueConverter<bool, Thickness>(show => show ? new Thickness(0, 0, 0, 1) : default);

    /// <summary>An image file's path as a bitmap (null when it can't be read); the parameter is the width to decode it at.</summary>
    public static readonly IValueConverter ToImageSource = new FuncValueConverter<string?, string?, Avalonia.Media.IImage?>((path, width) =>
    {
        try
        {
            using var file = File.OpenRead(path!);
            return int.TryParse(width, out var w) ? Avalonia.Media.Imaging.Bitmap.DecodeToWidth(file, w) : new Avalonia.Media.Imaging.Bitmap(file);
        }
        catch (Exception)
        {
            return null;
        }
    });

    public static readonly IValueConverter ToScrollBarVisibility =
        new FuncValueConverter<bool, ScrollBarVisibility>(show => show ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
}

public static class IntConverters
{
    public static readonly IValueConverter IsPositive = new FuncValueConverter<int, bool>(value => value > 0);

    public static readonly IValueConverter IsGreaterThanOne = new FuncValueConverter<int, bool>(value => value > 1);
}

/// <summary>Shows a text value in the current language.</summary>
public class TranslateConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null ? null : (value.ToString() ?? "").Translate();

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A <c>decimal?</c> as text: empty text is null; the parameter is the format (e.g. "0.##").</summary>
public class OptionalDecimalConverter : IValueConverter
{
    public static readonly OptionalDecimalConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is decimal amount ? amount.ToString(parameter as string, System.Globalization.CultureInfo.InvariantCulture) : "";

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        string.IsNullOrWhiteSpace(value as string) ? null
        : decimal.TryParse((string)value!, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) ? amount
        : Avalonia.Data.BindingOperations.DoNothing;
}

public static class Converters
{
    /// <summary>An amount in the company's currency.</summary>
    public static readonly IValueConverter Money = new FuncValueConverter<decimal, string>(amount =>
        Core.Models.Common.CurrencyInfo.FormatAmount(amount, Services.CurrencyService.CurrentCurrencyCode));
}
