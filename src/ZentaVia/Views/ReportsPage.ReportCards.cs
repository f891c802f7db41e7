/*
 * Builds the look of one report tile in code, along with the panel that lays tiles out. The tile
 * is a Button. Its command comes from the DataContext of the nearest ItemsControl ancestor, and
 * its command parameter is the tile's own data item. Styles attached to the card change the
 * background on hover and show a coloured border when the item's IsSelected is true. An icon
 * badge, a title and a wrapping description sit inside it, each bound to properties of the item.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZentaVia.Views;

public partial class ReportsPage : UserControl
{
    /// <summary>
    /// Each call creates a new, unshared control tree. The bindings resolve against whatever
    /// DataContext the card inherits, so that object should expose Name, Description, IconData,
    /// IconForeground, IconBackground and IsSelected.
    /// </summary>
    private static Control BuildReportCard()
    {
        var card = new Button
        {
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            Width = 280,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // The command is looked up on the ItemsControl's DataContext, not on the item itself. If
        // the card has no ItemsControl ancestor, it ends up with no command.
        card.Bind(Button.CommandProperty, new Binding("DataContext.NavigateToReportPageCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A Binding with no path yields the DataContext itself, so the command receives the
        // clicked item.
        card.Bind(Button.CommandParameterProperty, new Binding());
        // Adds or removes the "selected" class as IsSelected changes. The last two styles key off
        // this class.
        card.BindClass("selected", new Binding("IsSelected"), null);

        // The 2-pixel border is always present, only transparent. Selecting a card therefore
        // changes the colour but not the card's size or layout.
        card.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent)
            }
        });
        // This style targets the template's content presenter, which the hover and selected styles
        // also change. The transitions fade its background and border brush over 150 ms whenever
        // those styles apply or lift.
        card.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    new BrushTransition
                    {
                        Property = ContentPresenter.BackgroundProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    },
                    new BrushTransition
                    {
                        Property = ContentPresenter.BorderBrushProperty,
                        Duration = TimeSpan.FromMilliseconds(150)
                    }
                })
            }
        });
        // While the pointer is over the card, only the presenter's background changes.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceHoverBrush"))
            }
        });
        // The selected border brush is set on the Button here and on its presenter in the next
        // style.
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });
        card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });

        var icon = new PathIcon
        {
            Width = 18,
            Height = 18
        };
        icon.Bind(PathIcon.DataProperty, new Binding("IconData"));
        icon.Bind(PathIcon.ForegroundProperty, new Binding("IconForeground"));

        var iconBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8),
            Child = icon
        };
        iconBorder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));

        // The card's width is fixed at 280, so a long name is cut with an ellipsis instead of
        // wrapping.
        var title = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        header.Children.Add(iconBorder);
        header.Children.Add(title);

        // Descriptions wrap rather than being trimmed, so tiles can differ in height.
        var description = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0)
        };
        description.Bind(TextBlock.TextProperty, new Binding("Description"));
        description.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextTertiaryBrush"));

        var content = new StackPanel
        {
            Spacing = 4
        };
        content.Children.Add(header);
        content.Children.Add(description);

        card.Content = content;
        return card;
    }

    private static Panel BuildReportCardsPanel()
    {
        // The UniformGrid gives every cell the size of its largest child. One tall description
        // therefore makes every row that tall.
        return new UniformGrid
        {
            Columns = 2
        };
    }
}
