/*
 * Builds in code the control for one report card: a fixed-width button with an icon, a translated
 * title and a translated description stacked inside it. Each card's DataContext is one report
 * item, but the click command is taken from the DataContext of the nearest ItemsControl ancestor,
 * and the item's Type is passed as the parameter. Styles attached to the button switch border and
 * background brushes on hover and when the item's IsSelected puts the "selected" class on it.
 * Brushes are dynamic resource bindings resolved through the given service provider, so they
 * follow theme changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZentaVia.Views;

public partial class ReportsPage : UserControl
{
    private partial class ReportCardTemplate
    {
        /// <summary>
        /// Each call creates a new button with its own styles and children, so no controls are
        /// shared between items. The service provider is only used to resolve the resource markup
        /// extensions.
        /// </summary>
        public static object Build(IServiceProvider serviceProvider)
        {
            var card = new Button
            {
                Margin = new Thickness(0, 0, 12, 12),
                Padding = new Thickness(20, 24, 20, 24),
                CornerRadius = new CornerRadius(8),
                Width = 200,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };

            // The button's own DataContext is the item, so this binding climbs to the ItemsControl
            // to reach the list owner's command. Until the card sits inside an ItemsControl, the
            // binding has no source.
            card.Bind(Button.CommandProperty, new Binding("DataContext.OpenReportCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(ItemsControl)
                }
            });
            // Type tells the command which report was clicked. The same value also feeds the title
            // below.
            card.Bind(Button.CommandParameterProperty, new Binding("Type"));
            // Adds "selected" while IsSelected is true and removes it when false. The selected
            // styles below depend on this class.
            card.BindClass("selected", new Binding("IsSelected"), null);

            // These styles live on the card itself, so they reach only this button and its
            // template.
            card.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, ThemeResource(serviceProvider, "SurfaceBrush")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                    new Setter(TemplatedControl.BorderBrushProperty, ThemeResource(serviceProvider, "BorderBrush"))
                }
            });
            // Targets the named presenter inside the button template so that it paints the card
            // surface instead of the template's own background.
            card.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, ThemeResource(serviceProvider, "SurfaceBrush"))
                }
            });
            // Hovering swaps only the presenter background, so the border keeps its base or
            // selected brush.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, ThemeResource(serviceProvider, "SurfaceAltBrush"))
                }
            });
            // A selected card gets a primary-colour border on both the button and its presenter.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, ThemeResource(serviceProvider, "PrimaryBrush"))
                }
            });
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BorderBrushProperty, ThemeResource(serviceProvider, "PrimaryBrush"))
                }
            });
            // Selected plus hover is restated with the longer selector so the primary border stays
            // while the hover background applies.
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderBrushProperty, ThemeResource(serviceProvider, "PrimaryBrush"))
                }
            });
            card.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, ThemeResource(serviceProvider, "SurfaceAltBrush")),
                    new Setter(ContentPresenter.BorderBrushProperty, ThemeResource(serviceProvider, "PrimaryBrush"))
                }
            });

            var panel = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            card.Content = panel;

            var iconBorder = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The item supplies the icon tile's colour, so each report type can look different.
            iconBorder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));

            var icon = new PathIcon
            {
                Width = 28,
                Height = 28
            };
            icon.Bind(PathIcon.DataProperty, new Binding("IconData"));
            icon.Bind(TemplatedControl.ForegroundProperty, new Binding("IconForeground"));
            iconBorder.Child = icon;
            panel.Children.Add(iconBorder);

            var title = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The title shows the item's Type passed through the shared translate converter.
            title.Bind(TextBlock.TextProperty, new Binding("Type")
            {
                Converter = TranslateConverter(serviceProvider)
            });
            // The brush is bound, not set once, so a theme switch repaints the text.
            title.Bind(TextBlock.ForegroundProperty, ThemeResource(serviceProvider, "TextPrimaryBrush"));
            panel.Children.Add(title);

            var description = new TextBlock
            {
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MinHeight = 32
            };
            // MinHeight keeps short descriptions from shrinking the card, so cards in a row stay
            // the same height.
            description.Bind(TextBlock.TextProperty, new Binding("Description")
            {
                Converter = TranslateConverter(serviceProvider)
            });
            description.Bind(TextBlock.ForegroundProperty, ThemeResource(serviceProvider, "TextTertiaryBrush"));
            panel.Children.Add(description);

            return card;
        }

        /// <summary>
        /// Returns a binding rather than a brush, and that binding re-resolves whenever the
        /// resource key changes value.
        /// </summary>
        private static BindingBase ThemeResource(IServiceProvider serviceProvider, string key) =>
            new DynamicResourceExtension(key).ProvideValue(serviceProvider);

        /// <summary>
        /// The cast throws if the resource named TranslateConverter is not an IValueConverter.
        /// </summary>
        private static IValueConverter TranslateConverter(IServiceProvider serviceProvider) =>
            (IValueConverter)new StaticResourceExtension("TranslateConverter").ProvideValue(serviceProvider);
    }
}
