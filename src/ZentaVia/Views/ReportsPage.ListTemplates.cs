/*
 * Builds, in code, the controls that display single list items on the reports page. Each builder
 * returns one control bound to the current item, with converters fetched from resources by key
 * through FindConverter. The date-range option also reaches out to the enclosing ItemsControl's
 * data context to run its selection command, passing the item itself as the argument.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZentaVia.Views;

public partial class ReportsPage : UserControl
{
    /// <summary>
    /// Gives null when the key is missing or names something other than a converter, and the
    /// binding then shows the value unconverted.
    /// </summary>
    private IValueConverter? FindConverter(string key)
    {
        return this.FindResource(key) as IValueConverter;
    }

    private Control BuildDateRangeOption()
    {
        var radioButton = new RadioButton();
        radioButton.Bind(ContentControl.ContentProperty, new Binding("Name")
        {
            Converter = FindConverter("TranslateConverter")
        });
        // The shared group name means checking one date-range option unchecks the others.
        radioButton.GroupName = "DateRange";
        // TwoWay sends the user's click back to the item's IsSelected.
        radioButton.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected")
        {
            Mode = BindingMode.TwoWay
        });
        // The radio button's own data context is the item, so the command is found on the nearest
        // ItemsControl ancestor's data context.
        radioButton.Bind(Button.CommandProperty, new Binding("DataContext.SelectDateRangeCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding yields the item itself, which becomes the command argument.
        radioButton.Bind(Button.CommandParameterProperty, new Binding());
        radioButton.Margin = new Thickness(0, 3, 0, 3);
        radioButton.FontSize = 13;
        return radioButton;
    }

    private Control BuildPageSizeText()
    {
        var textBlock = new TextBlock();
        // With no path, the converter receives the whole item.
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = FindConverter("EnumDisplayNameConverter")
        });
        return textBlock;
    }

    private Control BuildOrientationText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = FindConverter("EnumDisplayNameConverter")
        });
        return textBlock;
    }

    private Control BuildThirdEnumDisplayText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = FindConverter("EnumDisplayNameConverter")
        });
        return textBlock;
    }

    private Control BuildFourthEnumDisplayText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = FindConverter("EnumDisplayNameConverter")
        });
        return textBlock;
    }

    private Control BuildTranslatedNameText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name")
        {
            Converter = FindConverter("TranslateConverter")
        });
        return textBlock;
    }

    private Control BuildSectionsPanel()
    {
        var stackPanel = new StackPanel
        {
            Spacing = 16,
            Margin = new Thickness(0, 10, 0, 10)
        };
        return stackPanel;
    }

    private Control BuildPreviewImage()
    {
        var border = new Border();
        // Binding to the resource observable keeps the background in step if SurfaceBrush is
        // replaced later.
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("SurfaceBrush"));
        border.CornerRadius = new CornerRadius(4, 4, 4, 4);
        border.BoxShadow = BoxShadows.Parse("0 1 4 0 #22000000");

        var image = new Image();
        border.Child = image;
        // The item itself is used as the image source.
        image.Bind(Image.SourceProperty, new Binding());
        image.Stretch = Stretch.Uniform;
        return border;
    }
}
