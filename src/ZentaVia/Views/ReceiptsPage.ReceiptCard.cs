/*
 * Builds, in code, the visual for one receipt on the receipts page: a fixed-width clickable card
 * with a preview area on top and text details below. Every data-driven part is a binding by path,
 * so the card shows whatever DataContext it inherits. Bound flags switch the selection class, the
 * thumbnail or placeholder icons, the file badge and the expense or revenue tag. Colours come from
 * resource observables or DynamicResource setters, so they follow theme resource changes.
 * SetLocalizedText supplies the two fixed tag labels through the localization markup extension.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using ZentaVia.Converters;
using ZentaVia.Localization;

namespace ZentaVia.Views;

public partial class ReceiptsPage : UserControl
{
    /// <summary>
    /// Returns a new, unattached card each call, so it can serve once per item; all bindings
    /// resolve against the DataContext the card receives once it is placed.
    /// </summary>
    private Border BuildReceiptCard()
    {
        var card = new Border
        {
            Width = 260,
            Margin = new Thickness(0, 0, 16, 16),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(2),
            ClipToBounds = true,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        card.Bind(Border.BackgroundProperty, card.GetResourceObservable("SurfaceAltBrush"));
        // Bound at Style priority rather than the default local priority, so the pointer-over
        // style added below can replace this brush while hovered; a local-priority binding would
        // outrank that setter.
        card.Bind(Border.BorderBrushProperty, card.GetResourceObservable("BorderBrush"), BindingPriority.Style);
        card.Classes.Add("receipt-card");
        // Adds the "selected" class while IsSelected is true and removes it when false; the hover
        // style below excludes selected cards, so hovering does not change a selected card's
        // border.
        card.BindClass("selected", new Binding("IsSelected"), null);
        // PointerPressed bubbles, so presses on any child (preview, texts, tags) also reach
        // OnReceiptCardPressed.
        card.PointerPressed += OnReceiptCardPressed;
        // Matches only this card while the pointer is over it and it lacks the "selected" class,
        // swapping the border to TextTertiaryBrush.
        card.Styles.Add(new Style(x => x.OfType<Border>().Class("receipt-card").Class(":pointerover").Not(y => y.Class("selected")))
        {
            Setters = { new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("TextTertiaryBrush")) }
        });

        // Row 0 holds the preview and row 1 the details; both rows size to content, so card height
        // is 140 plus the details' height.
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
        card.Child = layout;

        // Preview area
        var preview = new Border
        {
            Height = 140,
            CornerRadius = new CornerRadius(8, 8, 0, 0),
            ClipToBounds = true
        };
        Grid.SetRow(preview, 0);
        preview.Bind(Border.BackgroundProperty, preview.GetResourceObservable("SurfaceBrush"));
        layout.Children.Add(preview);

        var previewPanel = new Panel();
        preview.Child = previewPanel;

        var thumbnail = new Image { Stretch = Stretch.UniformToFill };
        // The image path is turned into an image source by BoolConverters.ToImageSource, which
        // also receives the string "320" as its parameter.
        thumbnail[!Image.SourceProperty] = new Binding("ImagePath")
        {
            Converter = BoolConverters.ToImageSource,
            ConverterParameter = "320"
        };
        thumbnail[!Visual.IsVisibleProperty] = new Binding("HasImage");
        previewPanel.Children.Add(thumbnail);

        var placeholder = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The leading "!" negates HasImage, so exactly one of the thumbnail or the placeholder is
        // visible for a given HasImage value.
        placeholder[!Visual.IsVisibleProperty] = new Binding("!HasImage");
        previewPanel.Children.Add(placeholder);

        var imageIcon = new PathIcon
        {
            Data = Geometry.Parse("M21 19V5c0-1.1-.9-2-2-2H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2zM8.5 13.5l2.5 3.01L14.5 12l4.5 6H5l3.5-4.5z"),
            Width = 40,
            Height = 40
        };
        imageIcon.Bind(TemplatedControl.ForegroundProperty, imageIcon.GetResourceObservable("TextTertiaryBrush"));
        // imageIcon and pdfIcon share the placeholder's single cell, and each one's visibility
        // follows its own flag (IsImageFile or IsPdf) independently.
        imageIcon[!Visual.IsVisibleProperty] = new Binding("IsImageFile");
        placeholder.Children.Add(imageIcon);

        var pdfIcon = new PathIcon
        {
            Data = Geometry.Parse("M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z"),
            Width = 40,
            Height = 40
        };
        pdfIcon.Bind(TemplatedControl.ForegroundProperty, pdfIcon.GetResourceObservable("ErrorBrush"));
        pdfIcon[!Visual.IsVisibleProperty] = new Binding("IsPdf");
        placeholder.Children.Add(pdfIcon);

        // File type badge
        var fileBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xCC000000),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 3, 6, 3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12, 12, 0, 0)
        };
        fileBadge[!Visual.IsVisibleProperty] = new Binding("ShowFileBadge");
        // Added after the thumbnail and placeholder, so within the Panel it is drawn over them at
        // the top-left corner.
        previewPanel.Children.Add(fileBadge);

        var fileBadgeContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        fileBadge.Child = fileBadgeContent;

        fileBadgeContent.Children.Add(new PathIcon
        {
            Data = Geometry.Parse("M20 2H8c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm-8.5 7.5c0 .83-.67 1.5-1.5 1.5H9v2H7.5V7H10c.83 0 1.5.67 1.5 1.5v1zm5 2c0 .83-.67 1.5-1.5 1.5h-2.5V7H15c.83 0 1.5.67 1.5 1.5v3zm4-3H19v1h1.5V11H19v2h-1.5V7h3v1.5zM9 9.5h1v-1H9v1zM4 6H2v14c0 1.1.9 2 2 2h14v-2H4V6zm10 5.5h1v-3h-1v3z"),
            Width = 11,
            Height = 11,
            Foreground = Brushes.White
        });

        var fileTypeText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        fileTypeText[!TextBlock.TextProperty] = new Binding("FileTypeLabel");
        fileBadgeContent.Children.Add(fileTypeText);

        // Details area
        var details = new StackPanel { Margin = new Thickness(16) };
        Grid.SetRow(details, 1);
        layout.Children.Add(details);

        // The star column gives the id all remaining width and pushes the date to the right edge.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8)
        };
        details.Children.Add(header);

        var idText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        // StringFormat prefixes the id, so an Id of 42 displays as "#42".
        idText[!TextBlock.TextProperty] = new Binding("Id") { StringFormat = "#{0}" };
        idText.Bind(TextBlock.ForegroundProperty, idText.GetResourceObservable("TextPrimaryBrush"));
        header.Children.Add(idText);

        var dateText = new TextBlock { FontSize = 12 };
        Grid.SetColumn(dateText, 1);
        dateText[!TextBlock.TextProperty] = new Binding("FormattedDate");
        dateText.Bind(TextBlock.ForegroundProperty, dateText.GetResourceObservable("TextTertiaryBrush"));
        header.Children.Add(dateText);

        // Long vendor names are cut with an ellipsis; available width is 260 minus 2+2 border
        // minus 16+16 margin, i.e. 224.
        var vendorText = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 2)
        };
        vendorText[!TextBlock.TextProperty] = new Binding("Vendor");
        vendorText.Bind(TextBlock.ForegroundProperty, vendorText.GetResourceObservable("TextSecondaryBrush"));
        details.Children.Add(vendorText);

        var descriptionText = new TextBlock
        {
            FontSize = 11,
            Margin = new Thickness(0, 0, 0, 8)
        };
        descriptionText[!TextBlock.TextProperty] = new Binding("Description");
        descriptionText[!Visual.IsVisibleProperty] = new Binding("HasDescription");
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextTertiaryBrush"));
        details.Children.Add(descriptionText);

        // Tag in column 0, amount in column 2; the star column between them takes leftover width
        // so the amount sits flush right.
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        details.Children.Add(footer);

        // Expense / revenue tag
        var typeBadge = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 4, 8, 4)
        };
        typeBadge[!Border.BackgroundProperty] = new MultiBinding
        {
            Bindings = { new Binding("IsExpense") }
        };
        typeBadge.Styles.Add(new Style(x => x.OfType<Border>())
        {
            Setters = { new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SuccessLightBrush")) }
        });
        footer.Children.Add(typeBadge);

        var typePanel = new Panel();
        typeBadge.Child = typePanel;

        var expenseTag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(-8, -4, -8, -4),
            Padding = new Thickness(8, 4, 8, 4)
        };
        expenseTag.Bind(Border.BackgroundProperty, expenseTag.GetResourceObservable("ErrorLightBrush"));
        // Expense and revenue tags occupy the same Panel cell; which one shows depends separately
        // on IsExpense and IsRevenue.
        expenseTag[!Visual.IsVisibleProperty] = new Binding("IsExpense");
        typePanel.Children.Add(expenseTag);

        var expenseText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium
        };
        // The label text comes from the localization lookup for the "Expense" key rather than a
        // literal string.
        SetLocalizedText(expenseText, "Expense");
        expenseText.Bind(TextBlock.ForegroundProperty, expenseText.GetResourceObservable("ErrorBrush"));
        expenseTag.Child = expenseText;

        var revenueTag = new Border
        {
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(-8, -4, -8, -4),
            Padding = new Thickness(8, 4, 8, 4)
        };
        revenueTag.Bind(Border.BackgroundProperty, revenueTag.GetResourceObservable("SuccessLightBrush"));
        revenueTag[!Visual.IsVisibleProperty] = new Binding("IsRevenue");
        typePanel.Children.Add(revenueTag);

        var revenueText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.Medium
        };
        SetLocalizedText(revenueText, "Revenue");
        revenueText.Bind(TextBlock.ForegroundProperty, revenueText.GetResourceObservable("SuccessBrush"));
        revenueTag.Child = revenueText;

        var amountText = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amountText, 2);
        // Displays FormattedAmount exactly as bound, with no extra formatting here.
        amountText[!TextBlock.TextProperty] = new Binding("FormattedAmount");
        amountText.Bind(TextBlock.ForegroundProperty, amountText.GetResourceObservable("TextPrimaryBrush"));
        footer.Children.Add(amountText);

        return card;
    }

    /// <summary>
    /// Applies a localized string to a TextBlock by calling the localization markup extension
    /// directly from code instead of from XAML.
    /// </summary>
    private static void SetLocalizedText(TextBlock textBlock, string key)
    {
        // ProvideValue is called outside XAML parsing, with null passed as the service provider.
        var value = new LocExtension(key).ProvideValue(null!);
        // A binding result is attached to TextProperty so the text follows later changes; any
        // other result is set once as fixed text, and a null result leaves Text null.
        if (value is BindingBase binding)
            textBlock[!TextBlock.TextProperty] = binding;
        else
            textBlock.Text = value?.ToString();
    }
}
