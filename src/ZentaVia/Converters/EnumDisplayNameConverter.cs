using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Data.Converters;
using ZentaVia.Localization;

namespace ZentaVia.Converters;

/// <summary>An enum value as words: "DecliningBalance" shows "Declining balance", translated.</summary>
public partial class EnumDisplayNameConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Enum e ? Words().Replace(e.ToString(), m => " " + m.Value.ToLowerInvariant()).Translate() : value;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();

    [GeneratedRegex("(?<=[a-z])[A-Z]")]
    private static partial Regex Words();
}
