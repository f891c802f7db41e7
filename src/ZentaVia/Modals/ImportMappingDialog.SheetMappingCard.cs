/*
 * Builds, in code, the card that shows one sheet in the import mapping dialog: a header row from
 * BuildSheetHeader stacked over a collapsible details area from BuildSheetDetails. All bindings
 * use relative paths, so every value comes from the DataContext the card inherits. That context
 * must expose IsIncluded, IsExpanded, IsLlmTier, ColumnMappings and the other named properties.
 * IsExpanded is shared between the header's toggle button and the details' height and opacity, and
 * IsLlmTier switches the details between the column table and the AI notice. The service provider
 * is passed down only so LocExtension can resolve localized text.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Converters;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

public partial class ImportMappingDialog : UserControl
{
    /// <summary>
    /// Builds the card that shows one sheet with its mapping header and expandable details.
    /// </summary>
    private static Control BuildSheetMappingCard(IServiceProvider serviceProvider)
    {
        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 12)
        };
        // Brushes are bound to resource observables rather than assigned once, so the card picks
        // up the value when it joins a tree that defines the key and follows later changes to that
        // resource.
        SetResource(card, Border.BackgroundProperty, "SurfaceBrush");
        SetResource(card, Border.BorderBrushProperty, "BorderBrush");

        var cardContent = new StackPanel();
        card.Child = cardContent;

        // Order matters in the StackPanel: the header must be added first so it sits above the
        // details.
        cardContent.Children.Add(BuildSheetHeader());
        cardContent.Children.Add(BuildSheetDetails(serviceProvider));

        return card;
    }

    private static Control BuildSheetHeader()
    {
        // Only the top corners are rounded, matching the card's 8-pixel radius so the alternate
        // header background does not cover the card's rounded top edge.
        var header = new Border
        {
            Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8, 8, 0, 0)
        };
        SetResource(header, Border.BackgroundProperty, "SurfaceAltBrush");

        // Five columns, in order: include checkbox, title (the star column takes the remaining
        // width), tier badge, confidence badge and expand toggle. Every Grid.SetColumn index below
        // must match this order.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto") };
        header.Child = grid;

        // Include checkbox
        var includeCheckBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(includeCheckBox, 0);
        // IsChecked binds two-way by default, so ticking the box writes straight back to
        // IsIncluded without any handler.
        includeCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsIncluded"));
        grid.Children.Add(includeCheckBox);

        // Sheet name, target and summary
        var titlePanel = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 1);
        grid.Children.Add(titlePanel);

        var namePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        titlePanel.Children.Add(namePanel);

        var sheetName = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        sheetName.Bind(TextBlock.TextProperty, new Binding("SheetName"));
        SetResource(sheetName, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        namePanel.Children.Add(sheetName);

        // The arrow only separates the source sheet name from the target name; it carries no data.
        var arrowIcon = new PathIcon
        {
            Data = Geometry.Parse("M12 4l-1.41 1.41L16.17 11H4v2h12.17l-5.58 5.59L12 20l8-8-8-8z"),
            Width = 12,
            Height = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetResource(arrowIcon, TemplatedControl.ForegroundProperty, "TextTertiaryBrush");
        namePanel.Children.Add(arrowIcon);

        var targetName = new TextBlock
        {
            FontSize = 14,
            FontWeight = FontWeight.Medium
        };
        targetName.Bind(TextBlock.TextProperty, new Binding("TargetName"));
        SetResource(targetName, TextBlock.ForegroundProperty, "AiAccentBrush");
        namePanel.Children.Add(targetName);

        var summary = new TextBlock { FontSize = 12 };
        SetResource(summary, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        // Both values are formatted into one line; for example, SourceLabel "Headers" with
        // MappedColumnCount 5 renders "Headers: 5 columns mapped". The format text is a fixed
        // literal and does not go through SetLocalizedText.
        summary.Bind(TextBlock.TextProperty, new MultiBinding
        {
            StringFormat = "{0}: {1} columns mapped",
            Bindings =
            {
                new Binding("SourceLabel"),
                new Binding("MappedColumnCount")
            }
        });
        titlePanel.Children.Add(summary);

        // Tier badge
        var tierBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tierBadge, 2);
        tierBadge.Classes.Add("tierBadge");
        // The Border sets no background of its own, so its look comes from the "tierBadge" class
        // plus "llm", which is added only while IsLlmTier is true.
        tierBadge.BindClass("llm", new Binding("IsLlmTier"), null);
        var tierLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        tierLabel.Bind(TextBlock.TextProperty, new Binding("TierLabel"));
        tierBadge.Child = tierLabel;
        grid.Children.Add(tierBadge);

        // Confidence badge
        var confidenceBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(confidenceBadge, 3);
        confidenceBadge.Classes.Add("confBadge");
        // Each class follows its own flag independently, so the view model has to keep the three
        // confidence flags mutually exclusive if only one style should apply.
        confidenceBadge.BindClass("high", new Binding("IsHighConfidence"), null);
        confidenceBadge.BindClass("medium", new Binding("IsMediumConfidence"), null);
        confidenceBadge.BindClass("low", new Binding("IsLowConfidence"), null);
        var confidenceLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        confidenceLabel.Bind(TextBlock.TextProperty, new Binding("ConfidenceLabel"));
        confidenceBadge.Child = confidenceLabel;
        grid.Children.Add(confidenceBadge);

        // Expand / collapse toggle
        var expandToggle = new ToggleButton
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(expandToggle, 4);
        // Clicking the toggle writes IsExpanded back to the view model, and that change drives the
        // MaxHeight and Opacity bindings in BuildSheetDetails.
        expandToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsExpanded"));
        expandToggle.Classes.Add("icon-button");
        expandToggle.Classes.Add("sheet-toggle");

        var toggleArrow = new ToggleArrow
        {
            IconSize = 12,
            Orientation = ToggleArrowOrientation.Vertical
        };
        SetResource(toggleArrow, ToggleArrow.ForegroundProperty, "TextSecondaryBrush");
        // The "!" prefix negates the bound value, so the arrow shows its collapsed state whenever
        // IsExpanded is false.
        toggleArrow.Bind(ToggleArrow.IsCollapsedProperty, new Binding("!IsExpanded"));
        expandToggle.Content = toggleArrow;
        grid.Children.Add(expandToggle);

        return header;
    }

    private static Control BuildSheetDetails(IServiceProvider serviceProvider)
    {
        // Clipping hides whatever lies beyond the animated MaxHeight; without it the content would
        // spill out while the area is shrinking.
        var details = new Border { ClipToBounds = true };
        // MaxHeight is animated instead of Height so the content keeps its natural size. The
        // converter picks one of two numbers from the parameter, the first for true, as the "1,0"
        // opacity pair implies. A transition needs a finite target, and content taller than 2000
        // stays clipped while expanded.
        details.Bind(Layoutable.MaxHeightProperty, new Binding("IsExpanded")
        {
            Converter = BoolConverters.ToHeight,
            ConverterParameter = "2000,0"
        });
        details.Bind(Visual.OpacityProperty, new Binding("IsExpanded")
        {
            Converter = BoolConverters.ToHeight,
            ConverterParameter = "1,0"
        });
        // Opacity runs for 200 ms against 300 ms for height, so the fade finishes before the
        // height animation ends.
        details.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Layoutable.MaxHeightProperty,
                Duration = TimeSpan.FromMilliseconds(300),
                Easing = new CubicEaseInOut()
            },
            new DoubleTransition
            {
                Property = Visual.OpacityProperty,
                Duration = TimeSpan.FromMilliseconds(200),
                Easing = new CubicEaseOut()
            }
        };

        var detailsPanel = new StackPanel();
        details.Child = detailsPanel;

        // Column headers
        var columnHeader = new Border { Padding = new Thickness(16, 8, 16, 8) };
        SetResource(columnHeader, Border.BackgroundProperty, "BackgroundBrush");
        // The column header and the mapping list are shown only when IsLlmTier is false, and the
        // AI notice only when it is true, so exactly one of the two appears.
        columnHeader.Bind(Visual.IsVisibleProperty, new Binding("!IsLlmTier"));

        // Column 1 is a fixed 30-pixel gap with no header text, and column 3 is a 70-pixel
        // confidence column, right-aligned below.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,30,*,70") };
        // These English strings are localization keys passed to LocExtension, not final display
        // text.
        headerGrid.Children.Add(BuildColumnHeaderText("Source Column", 0, serviceProvider));
        headerGrid.Children.Add(BuildColumnHeaderText("Target Column", 2, serviceProvider));
        var confidenceHeader = BuildColumnHeaderText("Confidence", 3, serviceProvider);
        confidenceHeader.HorizontalAlignment = HorizontalAlignment.Right;
        headerGrid.Children.Add(confidenceHeader);
        columnHeader.Child = headerGrid;
        detailsPanel.Children.Add(columnHeader);

        // Column mapping rows
        var mappingList = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ColumnMappingViewModel>((_, _) => BuildColumnMappingRow(serviceProvider))
        };
        // The template lambda ignores its arguments and builds a new row for each item. Each row
        // gets a ColumnMappingViewModel as its DataContext, because the FuncDataTemplate only
        // matches items of that type.
        mappingList.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColumnMappings"));
        mappingList.Bind(Visual.IsVisibleProperty, new Binding("!IsLlmTier"));
        detailsPanel.Children.Add(mappingList);

        // AI processing notice
        var aiNotice = new Border { Padding = new Thickness(16, 12, 16, 12) };
        aiNotice.Bind(Visual.IsVisibleProperty, new Binding("IsLlmTier"));

        var aiNoticePanel = new StackPanel { Spacing = 8 };
        aiNotice.Child = aiNoticePanel;

        var aiTitlePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        aiNoticePanel.Children.Add(aiTitlePanel);

        var infoIcon = new PathIcon
        {
            Data = Geometry.Parse("M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z"),
            Width = 14,
            Height = 14
        };
        SetResource(infoIcon, TemplatedControl.ForegroundProperty, "AiAccentBrush");
        aiTitlePanel.Children.Add(infoIcon);

        var aiTitle = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Medium
        };
        SetLocalizedText(aiTitle, "This sheet requires AI row processing", serviceProvider);
        SetResource(aiTitle, TextBlock.ForegroundProperty, "AiAccentBrush");
        aiTitlePanel.Children.Add(aiTitle);

        // The left margin of 22 equals the 14-pixel icon plus the 8-pixel spacing, so the reason
        // text lines up under the title rather than under the icon.
        var aiReason = new TextBlock
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(22, 0, 0, 0)
        };
        aiReason.Bind(TextBlock.TextProperty, new Binding("LlmReason"));
        SetResource(aiReason, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        aiNoticePanel.Children.Add(aiReason);
        detailsPanel.Children.Add(aiNotice);

        // Unmapped and missing columns
        detailsPanel.Children.Add(BuildColumnListSection(
            serviceProvider,
            "HasUnmappedColumns",
            new Thickness(16, 8, 16, 8),
            "Unmapped source columns (will be ignored):",
            "UnmappedColumns",
            BuildUnmappedColumnsPanel,
            BuildUnmappedColumnChip));

        // This section uses a bottom padding of 12 instead of 8 because it is the last block in
        // the card. Its builders must return a Panel and a Control, because BuildColumnListSection
        // casts their results.
        detailsPanel.Children.Add(BuildColumnListSection(
            serviceProvider,
            "HasMissingColumns",
            new Thickness(16, 8, 16, 12),
            "Missing target columns (will use defaults):",
            "MissingColumns",
            BuildMissingColumnsPanel,
            BuildMissingColumnChip));

        return details;
    }

    /// <summary>
    /// Applies the shared header styling (11 pt semibold, tertiary brush) and places the text in
    /// the given column of the header grid.
    /// </summary>
    private static TextBlock BuildColumnHeaderText(string key, int column, IServiceProvider serviceProvider)
    {
        var text = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(text, column);
        SetLocalizedText(text, key, serviceProvider);
        SetResource(text, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        return text;
    }

    /// <summary>
    /// A generic section: a label followed by an item list. The section is visible only while the
    /// boolean at visibilityPath is true, and its items come from itemsPath. Both factories receive
    /// the service provider so the chips they build can localize text too.
    /// </summary>
    private static Control BuildColumnListSection(
        IServiceProvider serviceProvider,
        string visibilityPath,
        Thickness padding,
        string labelKey,
        string itemsPath,
        Func<IServiceProvider, object> buildItemsPanel,
        Func<IServiceProvider, object> buildItem)
    {
        var section = new Border { Padding = padding };
        section.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));

        var sectionPanel = new StackPanel { Spacing = 4 };
        section.Child = sectionPanel;

        var label = new TextBlock { FontSize = 12 };
        SetLocalizedText(label, labelKey, serviceProvider);
        SetResource(label, TextBlock.ForegroundProperty, "TextTertiaryBrush");
        sectionPanel.Children.Add(label);

        // The WrapPanel holds a single ItemsControl, so chip wrapping depends on the panel
        // returned by buildItemsPanel, not on this WrapPanel.
        var wrapPanel = new WrapPanel();
        sectionPanel.Children.Add(wrapPanel);

        // Both factories run on every template instantiation, so each list gets its own panel
        // instance. A factory that returns anything other than a Panel or Control makes the cast
        // throw an InvalidCastException.
        var items = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(() => (Panel)buildItemsPanel(serviceProvider)),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)buildItem(serviceProvider))
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        wrapPanel.Children.Add(items);

        return section;
    }

    private static void SetLocalizedText(TextBlock textBlock, string key, IServiceProvider serviceProvider)
    {
        // ProvideValue may return a binding, which keeps the text updating when the language
        // changes, or a plain value, which is written once. A null result leaves Text null.
        var value = new LocExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }

    private static void SetResource(Control control, AvaloniaProperty property, string key)
    {
        // The observable looks up the key from this control through its ancestors, so the resolved
        // brush depends on where the control ends up in the tree.
        control.Bind(property, control.GetResourceObservable(key));
    }
}
