/*
 * Builds, in code, one row of a stock-adjustment table. Each cell's content binds to a field of
 * the row's own data item, while column widths, column visibility and the action commands bind to
 * the DataContext of the nearest ItemsControl ancestor. BuildAdjustmentRow puts a horizontal
 * StackPanel of DravonexTableCell instances inside a bordered row, using CreateCell, CreateText
 * and CreateIconButton. CreatePageBinding supplies the ancestor lookup, and BindResource ties
 * brushes to resource keys. Because the page-level bindings walk up the visual tree, the row gets
 * its widths, visibility flags and commands only once it sits inside an ItemsControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Localization;

namespace ZentaVia.Views;

/// <summary>
/// Stock adjustments page showing adjustment history and ability to add new adjustments.
/// </summary>
public partial class StockAdjustmentsPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads the page's markup; the static row builder below uses no instance
    /// state.
    /// </summary>
    public StockAdjustmentsPage() => InitializeComponent();

    /// <summary>
    /// Builds a single row of the adjustments table.
    /// </summary>
    internal static Control BuildAdjustmentRow(IServiceProvider serviceProvider)
    {
        // A left padding of 24 and a 1-pixel bottom border separate rows, and MinHeight keeps
        // every row at least 52 tall even when cells hold a single text line.
        var row = new Border
        {
            Padding = new Thickness(24, 0, 0, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 52
        };
        // The brush follows the BorderBrush resource, so it changes whenever that resource
        // changes.
        BindResource(row, Border.BorderBrushProperty, "BorderBrush");

        // Cells appear left to right in the order they are added below.
        var cells = new StackPanel { Orientation = Orientation.Horizontal };
        row.Child = cells;

        // Date and time
        var dateCell = CreateCell("Date", "ShowDateColumn");
        cells.Children.Add(dateCell);
        var dateStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Date and time stack vertically, each with its own font size and resource brush.
        var dateText = CreateText("DateFormatted", 14, "TextPrimaryBrush");
        dateStack.Children.Add(dateText);
        dateStack.Children.Add(CreateText("TimeFormatted", 12, "TextTertiaryBrush"));
        dateCell.CellContent = dateStack;

        // Reference
        var referenceCell = CreateCell("Reference", "ShowReferenceColumn");
        cells.Children.Add(referenceCell);
        var referenceText = CreateText("Reference", 13, "TextPrimaryBrush");
        // The font list gives monospace as a fallback when Consolas is not installed.
        referenceText.FontFamily = new FontFamily("Consolas, monospace");
        referenceText.VerticalAlignment = VerticalAlignment.Center;
        referenceText.TextTrimming = TextTrimming.CharacterEllipsis;
        referenceCell.CellContent = referenceText;

        // Item
        var itemCell = CreateCell("Product", "ShowProductColumn");
        cells.Children.Add(itemCell);
        var itemStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var itemName = CreateText("ItemName", 14, "TextPrimaryBrush");
        itemName.FontWeight = FontWeight.Medium;
        itemName.TextTrimming = TextTrimming.CharacterEllipsis;
        itemStack.Children.Add(itemName);
        itemStack.Children.Add(CreateText("ItemSku", 12, "TextTertiaryBrush"));
        itemCell.CellContent = itemStack;

        // Location
        var locationCell = CreateCell("Location", "ShowLocationColumn");
        // Location, previous, new and reason cells show plain text through the cell's own Text
        // property instead of custom content.
        locationCell.Bind(DravonexTableCell.TextProperty, new Binding("LocationName"));
        cells.Children.Add(locationCell);

        // Change in quantity
        var changeCell = CreateCell("Adjustment", "ShowAdjustmentColumn");
        cells.Children.Add(changeCell);
        var changeText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        changeText.Bind(TextBlock.TextProperty, new Binding("ChangeInQuantityDisplay"));
        // The foreground comes from the data item rather than a resource, so each adjustment
        // decides its own colour.
        changeText.Bind(TextBlock.ForegroundProperty, new Binding("ChangeInQuantityColor"));
        changeCell.CellContent = changeText;

        // Previous quantity
        var previousQuantityCell = CreateCell("Previous", "ShowPreviousColumn");
        previousQuantityCell.Bind(DravonexTableCell.TextProperty, new Binding("PreviousQuantityDisplay"));
        cells.Children.Add(previousQuantityCell);

        // New quantity
        var newQuantityCell = CreateCell("New", "ShowNewColumn");
        newQuantityCell.Bind(DravonexTableCell.TextProperty, new Binding("NewQuantityDisplay"));
        cells.Children.Add(newQuantityCell);

        // Reason
        var reasonsCell = CreateCell("Reason", "ShowReasonColumn");
        reasonsCell.Bind(DravonexTableCell.TextProperty, new Binding("Reason"));
        cells.Children.Add(reasonsCell);

        // Actions
        var actionsCell = new DravonexTableCell { ShowSeparator = false };
        actionsCell.Bind(DravonexTableCell.ColumnWidthProperty, CreatePageBinding(ColumnWidthsPath + ".Actions"));
        cells.Children.Add(actionsCell);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 4
        };
        actionsCell.CellContent = actions;

        actions.Children.Add(CreateIconButton(
            serviceProvider,
            "View Details",
            "ViewAdjustmentCommand",
            "M12 4.5C7 4.5 2.73 7.61 1 12c1.73 4.39 6 7.5 11 7.5s9.27-3.11 11-7.5c-1.73-4.39-6-7.5-11-7.5zM12 17c-2.76 0-5-2.24-5-5s2.24-5 5-5 5 2.24 5 5-2.24 5-5 5zm0-8c-1.66 0-3 1.34-3 3s1.34 3 3 3 3-1.34 3-3-1.34-3-3-3z"));

        var deleteButton = CreateIconButton(
            serviceProvider,
            "Delete",
            "DeleteAdjustmentCommand",
            "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z",
            "danger");
        // The "!" negates IsReadOnly, so the delete button is hidden for read-only adjustments.
        deleteButton.Bind(Visual.IsVisibleProperty, new Binding("!IsReadOnly"));
        actions.Children.Add(deleteButton);

        return row;
    }

    private static DravonexTableCell CreateCell(string widthName, string visibilityName)
    {
        var cell = new DravonexTableCell();
        // For example, CreateCell("Date", "ShowDateColumn") binds the width to
        // DataContext.<ColumnWidthsPath>.Date and the visibility to DataContext.ShowDateColumn,
        // both on the ancestor ItemsControl.
        cell.Bind(DravonexTableCell.ColumnWidthProperty, CreatePageBinding(ColumnWidthsPath + "." + widthName));
        cell.Bind(DravonexTableCell.IsColumnVisibleProperty, CreatePageBinding(visibilityName));
        return cell;
    }

    private static TextBlock CreateText(string path, double fontSize, string brushKey)
    {
        var text = new TextBlock { FontSize = fontSize };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    private static Button CreateIconButton(IServiceProvider serviceProvider, string tipKey, string commandName, string iconData, params string[] extraClasses)
    {
        var button = new Button();
        button.Classes.Add("icon-button");
        // extraClasses may be empty; the delete button passes "danger" on top of "icon-button".
        foreach (var extraClass in extraClasses)
        {
            button.Classes.Add(extraClass);
        }

        // LocExtension can return either a binding or a plain value, and each branch below applies
        // the tip in the matching way.
        var tip = new LocExtension(tipKey).ProvideValue(serviceProvider);
        if (tip is BindingBase tipBinding)
        {
            button.Bind(ToolTip.TipProperty, tipBinding);
        }
        else
        {
            ToolTip.SetTip(button, tip);
        }

        button.Bind(Button.CommandProperty, CreatePageBinding(commandName));
        // A Binding with no path yields the row's own data item, so the command receives the
        // adjustment that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Content = new PathIcon
        {
            Data = Geometry.Parse(iconData),
            Width = 16,
            Height = 16
        };
        return button;
    }

    private static Binding CreatePageBinding(string path)
    {
        // The source is the ItemsControl itself, so the path must start with "DataContext." to
        // reach the page's data.
        return new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        };
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // GetResourceObservable pushes a new value whenever the resource for that key changes, for
        // example on a theme switch.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
