/*
 * Makes a self-contained chip control whose text comes from whatever data context it receives and
 * whose color follows the theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace ZentaVia.Modals;

public partial class ImportMappingDialog : UserControl
{
    /// <summary>
    /// Builds a small tinted chip that shows the bound value in a monospace warning font.
    /// </summary>
    private static Control CreateValueChip()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            FontFamily = new FontFamily(MonospaceFontFamily),
            Opacity = 0.8
        };
        // A binding with no path targets the DataContext itself, so the chip shows the whole bound
        // value.
        text.Bind(TextBlock.TextProperty, new Binding());
        // Observing the resource keeps the foreground current if the resource changes, such as
        // after a theme switch.
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("WarningBrush"));

        return new Border
        {
            Background = new ImmutableSolidColorBrush(0x1AF59E0B),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 2, 6, 2),
            Child = text
        };
    }
}
