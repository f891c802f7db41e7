/*
 * Builds the row visuals for four catalog lists. The constructor gives each list a template that
 * creates a fresh button per entry, and that button's bindings read the entry from its data
 * context. Clicking runs an add command taken from the nearest enclosing UserControl's data
 * context, passing the entry itself. Style classes and two small labels show whether the entry is
 * already added or cannot fit. Label text comes from a helper that either binds it or sets it as
 * plain text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Localization;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.Controls.Dashboard;

/// <summary>
/// Slide-out panel listing available widgets grouped by category.
/// </summary>
public partial class WidgetCatalogPanel : UserControl
{
    public WidgetCatalogPanel()
    {
        InitializeComponent();
        // Each of the four lists gets its own template. The factory ignores its arguments and
        // builds a new button every time, which finds its item through the inherited data context.
        foreach (var list in new[] { StatCardList, ChartList, TableList, OtherList })
            list.ItemTemplate = new FuncDataTemplate<CatalogItem>((_, _) => BuildCatalogItemButton());
    }

    /// <summary>
    /// Builds the button shown for a single widget entry in the catalog.
    /// </summary>
    private static Button BuildCatalogItemButton()
    {
        var button = new Button
        {
            Margin = new Thickness(0, 0, 0, 6)
        };
        button.Classes.Add("catalog-item-btn");
        // These classes switch on and off with the item's flags, so styles can target added or
        // unfitting entries.
        button.BindClass("already-added", new Binding("IsAlreadyAdded"), null);
        button.BindClass("cannot-fit", new Binding("CannotFit"), null);
        // The binding searches upward for the nearest UserControl, so the command comes from that
        // ancestor's data context rather than from the catalog item.
        button.Bind(Button.CommandProperty, new Binding("DataContext.AddWidgetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // A binding with no path passes the whole item as the command argument.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        button.Content = grid;

        // Widget icon
        var icon = new PathIcon
        {
            Width = 18,
            Height = 18,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(icon, 0);
        icon.Bind(PathIcon.DataProperty, new Binding("Definition.Icon"));
        icon.Bind(PathIcon.ForegroundProperty, icon.GetResourceObservable("TextSecondaryBrush"));
        grid.Children.Add(icon);

        // Name and description
        var textPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 2
        };
        Grid.SetColumn(textPanel, 1);
        grid.Children.Add(textPanel);

        var nameText = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Definition.Name"));
        nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimaryBrush"));
        textPanel.Children.Add(nameText);

        var descriptionText = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap
        };
        descriptionText.Bind(TextBlock.TextProperty, new Binding("Definition.Description"));
        descriptionText.Bind(TextBlock.ForegroundProperty, descriptionText.GetResourceObservable("TextSecondaryBrush"));
        textPanel.Children.Add(descriptionText);

        // Status labels
        var addedText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(addedText, 2);
        ApplyLocalizedText(addedText, new LocExtension("Added"));
        addedText.Bind(TextBlock.ForegroundProperty, addedText.GetResourceObservable("TextSecondaryBrush"));
        addedText.Bind(Visual.IsVisibleProperty, new Binding("IsAlreadyAdded"));
        grid.Children.Add(addedText);

        var cannotFitText = new TextBlock
        {
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // This label shares column 2 with the added label, and each one shows only while its own
        // flag is true.
        Grid.SetColumn(cannotFitText, 2);
        ApplyLocalizedText(cannotFitText, new LocExtension("Won't fit"));
        cannotFitText.Bind(TextBlock.ForegroundProperty, cannotFitText.GetResourceObservable("TextSecondaryBrush"));
        cannotFitText.Bind(Visual.IsVisibleProperty, new Binding("ShowCannotFitHint"));
        grid.Children.Add(cannotFitText);

        return button;
    }

    private static void ApplyLocalizedText(TextBlock textBlock, LocExtension extension)
    {
        // ProvideValue gets no service provider here. A binding result keeps the text following
        // its source; any other result is set once as a string, and null clears the text.
        var value = extension.ProvideValue(null!);
        if (value is BindingBase binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }
}
