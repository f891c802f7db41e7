using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using ZentaVia.Core.Models.Employees;

namespace ZentaVia.Modals;

public partial class PayRunModals : UserControl
{
    /// <summary>
    /// Builds the item view for a line of plain text. It shows the item itself as wrapped secondary text.
    /// </summary>
    private static Control BuildSecondaryTextItem()
    {
        var textBlock = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap
        };

        // A path-less Binding shows the DataContext itself, which is the item.
        textBlock.Bind(TextBlock.TextProperty, new Binding());
        // Observing the resource keeps the brush updated when theme resources change.
        textBlock.Bind(TextBlock.ForegroundProperty, textBlock.GetResourceObservable("TextSecondaryBrush"));

        return textBlock;
    }
}
