/*
 * Defines the reports page control and builds, in code, the clickable card shown for each report
 * template. The constructor loads the markup and subscribes OnLoaded to the Loaded event.
 * BuildTemplateCardButton binds each card to its template item's Id, IsSelected, Icon,
 * IconBackground, IconForeground, Name and Description. Clicking a card runs
 * SelectTemplateCommand, taken from the DataContext of the nearest ItemsControl, with the item's
 * Id as the parameter. Styles attached to the card switch its border and background for the
 * normal, hover, selected and selected-with-hover states.
 */
using ZentaVia.Controls;
using ZentaVia.Core.Models;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Linq;
using ZentaVia.Converters;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.Measure;
using SkiaSharp;
using System;
using System.Text.Json;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace ZentaVia.Views;

public partial class ReportsPage : UserControl
{
    /// <summary>
    /// Initializes a new instance of the ReportsPage class.
    /// </summary>
    public ReportsPage()
    {
        // Loads the markup-defined content before anything else touches the control tree.
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Builds the selectable card shown for each report template.
    /// </summary>
    private Button BuildTemplateCardButton()
    {
        // The fixed width of 200 gives every card the same width, and the right and bottom margins
        // of 12 leave a gap between neighbouring cards.
        var button = new Button
        {
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(20, 24),
            CornerRadius = new CornerRadius(8),
            Width = 200,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // The card's own DataContext is the template item, so the binding walks up to the nearest
        // ItemsControl and reads the command from that control's DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectTemplateCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });
        // Passing the item's Id tells the command which template was picked.
        button.Bind(Button.CommandParameterProperty, new Binding("Id"));
        // Adds or removes the "selected" class as IsSelected changes, and the selected styles
        // below depend on that class.
        button.BindClass("selected", new Binding("IsSelected"), null);

        // These styles live in the button's own Styles, so they affect only this card, and
        // DynamicResourceExtension lets the brushes follow resource or theme changes.
        button.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("BorderBrush"))
            }
        });
        // Template() reaches into the button's control template, so this setter styles the
        // presenter named PART_ContentPresenter rather than the button itself.
        button.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceBrush"))
            }
        });
        // On hover the face switches to SurfaceAltBrush.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush"))
            }
        });
        // Selected cards get a PrimaryBrush border on the button and on its presenter.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });
        // These more specific selectors keep the PrimaryBrush border while a selected card is
        // hovered and give it the hover background.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class("selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("SurfaceAltBrush")),
                new Setter(ContentPresenter.BorderBrushProperty, new DynamicResourceExtension("PrimaryBrush"))
            }
        });

        var panel = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        var iconBorder = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Each template item supplies its own icon colours.
        iconBorder.Bind(Border.BackgroundProperty, new Binding("IconBackground"));

        var icon = new PathIcon
        {
            Width = 28,
            Height = 28
        };
        icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
        icon.Bind(TemplatedControl.ForegroundProperty, new Binding("IconForeground"));
        iconBorder.Child = icon;
        panel.Children.Add(iconBorder);

        // If the lookup yields no IValueConverter, the as cast gives null and the Name and
        // Description bindings run without translation.
        var translateConverter = this.FindResource("TranslateConverter") as IValueConverter;

        var nameText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name") { Converter = translateConverter });
        // The indexer with ! binds Foreground to the resource, so the colour updates when the
        // resource changes.
        nameText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextPrimaryBrush");
        panel.Children.Add(nameText);

        // MinHeight of 32 stops cards with short or empty descriptions from ending up shorter than
        // cards with longer ones.
        var descriptionText = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            MinHeight = 32
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Description") { Converter = translateConverter });
        descriptionText[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextTertiaryBrush");
        panel.Children.Add(descriptionText);

        // The finished button is returned unattached, so the caller must place it in the tree.
        button.Content = panel;
        return button;
    }
}
