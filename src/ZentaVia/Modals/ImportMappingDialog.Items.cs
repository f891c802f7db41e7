/*
 * Supplies the item builders for the dialog's lists. Most forward to another builder or return an
 * empty WrapPanel and ignore the service provider they are handed. One row is built here in full:
 * a rounded, indented border around wrapping text bound to the item's Display, with brushes from
 * theme resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace ZentaVia.Modals;

/// <summary>The dialog's item builders under the names its layout calls them by.</summary>
public partial class ImportMappingDialog
{
    /// <summary>
    /// This builder takes no provider, so it hands the card builder an empty one.
    /// </summary>
    private static Control BuildSheetAnalysisItem() => BuildSheetMappingCard(EmptyServiceProvider.Instance);

    private static Control BuildColumnMappingRow(IServiceProvider _) => CreateMappingRow();

    private static Panel BuildUnmappedColumnsPanel(IServiceProvider _) => new WrapPanel();

    private static Panel BuildMissingColumnsPanel(IServiceProvider _) => new WrapPanel();

    private static Control BuildUnmappedColumnChip(IServiceProvider _) => CreateSampleValueChip();

    private static Control BuildMissingColumnChip(IServiceProvider _) => CreateValueChip();

    /// <summary>One skipped sheet: its name and why it cannot be imported.</summary>
    private static Control BuildUnsupportedSheetItem()
    {
        var text = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        // The binding has no source, so it reads Display from the row's data context, the item it
        // shows.
        text.Bind(TextBlock.TextProperty, new Binding("Display"));
        BindResource(text, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // The 24-unit left margin indents these rows; the 4-unit bottom margin spaces them apart.
        var item = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6), Margin = new Thickness(24, 0, 0, 4), Child = text };
        BindResource(item, Border.BackgroundProperty, "SurfaceAltBrush");
        return item;
    }
}
