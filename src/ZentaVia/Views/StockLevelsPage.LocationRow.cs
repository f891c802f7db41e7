/*
 * Builds in code the row template for stock entries at a location: a bordered horizontal strip of
 * table cells. The text in each cell binds to the row's own data item, while column widths, column
 * visibility and button commands bind to the page view model. CreateLocationRow assembles the
 * cells through CreateCell, CreateTextCell and CreateValueText. Each helper reaches the page view
 * model through FromViewModel, which walks up to the enclosing ItemsControl and reads its
 * DataContext.
 */
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Views;

/// <summary>
/// Page displaying stock levels for all inventory items and ingredients.
/// Uses a tree grid layout for hierarchical display of stock locations.
/// </summary>
public partial class StockLevelsPage : UserControl
{
    /// <summary>
    /// Path markup strings that CreateActionButton parses with Geometry.Parse to draw the icons of
    /// the two action buttons.
    /// </summary>
    private const string AdjustStockIcon = "M3 17v2h6v-2H3zM3 5v2h10V5H3zm10 16v-2h8v-2h-8v-2h-2v6h2zM7 9v2H3v2h4v2h2V9H7zm14 4v-2H11v2h10zm-6-4h2V7h4V5h-4V3h-2v6z";
    private const string TransferStockIcon = "M6.99 11L3 15l3.99 4v-3H14v-2H6.99v-3zM21 9l-3.99-4v3H10v2h7.01v3L21 9z";

    /// <summary>
    /// Template for an indented stock row shown beneath its parent in the tree grid.
    /// </summary>
    public IDataTemplate LocationRowTemplate => new FuncDataTemplate<object>((_, _) => CreateLocationRow());

    /// <summary>
    /// Each call builds a fresh control tree. The template ignores its item and parent arguments
    /// because every value reaches these controls through bindings against the row's DataContext.
    /// </summary>
    private Control CreateLocationRow()
    {
        // The 24-unit left padding indents the row beneath its parent, and the bottom-only border
        // draws a divider between rows.
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        // Binding to the resource observable, rather than reading the brush once, keeps the
        // divider colour in step with theme changes.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("BorderBrush"));
        // The highlighted-row style class is added while the item's IsHighlighted is true and
        // removed when it turns false.
        row.BindClass("highlighted-row", new Binding("IsHighlighted"), null!);

        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        // Name cell with a secondary line underneath
        var nameCell = CreateCell("ProductColumn", "ShowProductColumn");
        var namePanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        namePanel.Children.Add(nameText);
        var skuText = new TextBlock { FontSize = 12 };
        skuText.Bind(TextBlock.TextProperty, new Binding("Sku"));
        skuText.Bind(TextBlock.ForegroundProperty, skuText.GetResourceObservable("TextTertiaryBrush"));
        namePanel.Children.Add(skuText);
        nameCell.CellContent = namePanel;
        cells.Children.Add(nameCell);

        // Cells are laid out left to right in the order they are added to this panel. SKU
        // therefore appears both under the name and in its own column.
        cells.Children.Add(CreateTextCell("Sku", "SkuColumn", "ShowSkuColumn"));
        cells.Children.Add(CreateTextCell("CategoryName", "CategoryColumn", "ShowCategoryColumn"));
        cells.Children.Add(CreateTextCell("LocationName", "LocationColumn", "ShowLocationColumn"));

        // In stock and Available use CreateValueText for medium-weight primary-brush text, whereas
        // Reserved and Reorder point use the cell's own Text property.
        var inStockCell = CreateCell("InStockColumn", "ShowInStockColumn");
        inStockCell.CellContent = CreateValueText("InStock");
        cells.Children.Add(inStockCell);

        cells.Children.Add(CreateTextCell("Reserved", "ReservedColumn", "ShowReservedColumn"));

        var availableCell = CreateCell("AvailableColumn", "ShowAvailableColumn");
        availableCell.CellContent = CreateValueText("Available");
        cells.Children.Add(availableCell);

        cells.Children.Add(CreateTextCell("ReorderPoint", "ReorderPointColumn", "ShowReorderPointColumn"));

        // Status badge
        var statusCell = CreateCell("StatusColumn", "ShowStatusColumn");
        var statusBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4),
            CornerRadius = new CornerRadius(4)
        };
        statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
        var statusText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        // The Status value passes through the page's TranslateConverter resource. If the lookup
        // finds nothing or a non-converter, the cast yields null and the raw Status text is shown.
        statusText.Bind(TextBlock.TextProperty, new Binding("Status")
        {
            Converter = this.FindResource("TranslateConverter") as IValueConverter
        });
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));
        statusBadge.Child = statusText;
        statusCell.CellContent = statusBadge;
        cells.Children.Add(statusCell);

        // Action buttons
        var actionsCell = CreateCell("ActionsColumn", null);
        // With a null visibility property, this cell gets no IsColumnVisible binding and keeps the
        // control's default. As the last cell, it also draws no separator.
        actionsCell.ShowSeparator = false;
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        actions.Children.Add(CreateActionButton("Adjust Stock", "AdjustStockCommand", AdjustStockIcon));
        actions.Children.Add(CreateActionButton("Transfer Stock", "TransferStockCommand", TransferStockIcon));
        actionsCell.CellContent = actions;
        cells.Children.Add(actionsCell);

        return row;
    }

    /// <summary>
    /// widthProperty names a member of the view model's ColumnWidths; for example, "SkuColumn"
    /// binds to DataContext.ColumnWidths.SkuColumn of the enclosing ItemsControl. A null
    /// visibleProperty skips the visibility binding.
    /// </summary>
    private static DravonexTableCell CreateCell(string widthProperty, string? visibleProperty)
    {
        var cell = new DravonexTableCell();
        cell.Bind(DravonexTableCell.ColumnWidthProperty, FromViewModel("ColumnWidths." + widthProperty));
        if (visibleProperty != null)
            cell.Bind(DravonexTableCell.IsColumnVisibleProperty, FromViewModel(visibleProperty));
        return cell;
    }

    private static DravonexTableCell CreateTextCell(string textPath, string widthProperty, string visibleProperty)
    {
        var cell = CreateCell(widthProperty, visibleProperty);
        cell.Bind(DravonexTableCell.TextProperty, new Binding(textPath));
        return cell;
    }

    private static TextBlock CreateValueText(string path)
    {
        var text = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextPrimaryBrush"));
        return text;
    }

    private static Button CreateActionButton(string tooltipKey, string commandName, string iconData)
    {
        var button = new Button
        {
            Content = new PathIcon
            {
                Data = Geometry.Parse(iconData),
                Width = 16,
                Height = 16
            }
        };
        button.Classes.Add("icon-button");

        // The localisation extension is evaluated directly with no service provider. A binding
        // result is bound so the tooltip can follow it, and any other value is set once as a plain
        // tip.
        var tip = new LocExtension(tooltipKey).ProvideValue(null!);
        if (tip is BindingBase tipBinding)
            button.Bind(ToolTip.TipProperty, tipBinding);
        else
            ToolTip.SetTip(button, tip);

        // The command is looked up on the page view model, not on the row item, so one command
        // serves every row.
        button.Bind(Button.CommandProperty, FromViewModel(commandName));
        // An empty binding passes the row's own data item as the command parameter, which tells
        // the shared command which stock entry to act on.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Binds to a member of the page view model through the enclosing items control.
    /// </summary>
    private static Binding FromViewModel(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl)
        }
    };
}
