/*
 * Builds in code the visual for one insight row: a bordered item with a colored dot beside a stack
 * of message, description and optional action text. Texts, the dot color, the action line's
 * visibility and the last-item class come from bindings to the row's data context. Brushes come
 * from resource lookups that keep tracking their keys.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Views;

public partial class InsightsPage : UserControl
{
    /// <summary>
    /// Each call returns a new, unattached tree, so each row gets its own controls. Its bindings
    /// resolve once the item receives a data context.
    /// </summary>
    private static Border BuildInsightItem()
    {
        var item = new Border
        {
            Padding = new Thickness(20)
        };
        BindResource(item, Border.BorderBrushProperty, "BorderBrush");
        item.Classes.Add("insight-item");
        // Toggles the "last-item" style class from IsLastItem, so styles can treat the final row
        // differently.
        item.BindClass("last-item", new Binding("IsLastItem"), null);

        // The Auto column sizes to the 8-pixel dot plus its 12-pixel right margin, and the star
        // column gives the text all remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1, GridUnitType.Star)
            }
        };
        item.Child = grid;

        var dot = new Border
        {
            Width = 8,
            Height = 8,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 6, 12, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(dot, 0);
        dot.Bind(Border.BackgroundProperty, new Binding("InsightColor"));
        grid.Children.Add(dot);

        var content = new StackPanel
        {
            Spacing = 4
        };
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var message = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        BindResource(message, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        content.Children.Add(message);

        var description = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        BindResource(description, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        content.Children.Add(description);

        var action = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        action.Bind(TextBlock.TextProperty, new Binding("ActionText"));
        BindResource(action, TextBlock.ForegroundProperty, "PrimaryBrush");
        // When HasActionText is false the action line is hidden and takes no layout space.
        action.Bind(Visual.IsVisibleProperty, new Binding("HasActionText"));
        content.Children.Add(action);

        return item;
    }

    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        // Binding to the resource observable makes the property follow later changes to the
        // resource found under the key, not just its first value.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
