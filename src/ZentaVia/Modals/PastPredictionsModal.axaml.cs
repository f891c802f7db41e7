/*
 * Builds the past-predictions modal as an Avalonia control tree in code, with every binding path
 * resolved against the inherited DataContext. The constructor calls InitializeComponent. That
 * method places a panel inside a ModalOverlay whose open state follows IsPastPredictionsModalOpen;
 * the panel holds the modal card and a chart context menu. The card stacks a header, a scrolling
 * body and a footer. Body sections show or hide from HasPastPredictions, its negation or
 * HasPastPredictionsChart. Shared static helpers produce text and icons whose strings come from
 * localization keys or binding paths and whose colours come from theme resource keys. Chart
 * pointer presses and releases leave the control through two public events.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Localization;
using ZentaVia.ViewModels;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.Avalonia;

namespace ZentaVia.Modals;

public partial class PastPredictionsModal : UserControl
{
    /// <summary>
    /// Turns a bound Color into a brush for the trend texts, creating a new SolidColorBrush on each
    /// conversion. It holds no state, so one static instance serves every modal.
    /// </summary>
    private static readonly IValueConverter ColorToBrushConverter =
        new FuncValueConverter<Color, IBrush>(color => new SolidColorBrush(color));

    public PastPredictionsModal()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both events re-raise the chart's pointer events with the original sender and arguments, so
    /// subscribers receive the CartesianChart as sender, not this modal.
    /// </summary>
    public event EventHandler<Avalonia.Input.PointerPressedEventArgs>? ChartPointerPressed;
    public event EventHandler<Avalonia.Input.PointerReleasedEventArgs>? ChartPointerReleased;

    /// <summary>
    /// Hooked to the chart in CreateChartSection. It does nothing when no handler is attached.
    /// </summary>
    private void OnChartPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        ChartPointerPressed?.Invoke(sender, e);
    }

    private void OnChartPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        ChartPointerReleased?.Invoke(sender, e);
    }

    /// <summary>
    /// Content is assigned last, after the whole tree exists. The menu is added to the panel after
    /// the border, so it draws on top of the modal card when both are visible.
    /// </summary>
    private void InitializeComponent()
    {
        var overlay = new ModalOverlay();
        overlay.Bind(ModalOverlay.IsOpenProperty, new Binding("IsPastPredictionsModalOpen"));

        var root = new Panel();
        root.Children.Add(CreateModalBorder());
        root.Children.Add(CreateChartContextMenu());
        overlay.ModalContent = root;

        Content = overlay;
    }

    /// <summary>
    /// The grid rows are Auto, star and Auto, so header and footer keep their natural height. The
    /// body row takes what remains of the 700 maximum and scrolls inside it.
    /// </summary>
    private Border CreateModalBorder()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            MaxWidth = 900,
            MaxHeight = 700,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 8 32 0 #40000000")
        };
        // Brush colours come from resource lookups rather than fixed values, so they follow the
        // resources in scope at runtime.
        BindResource(border, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(border, Border.BorderBrushProperty, "BorderBrush");

        var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

        var header = CreateHeader();
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        // Disabling horizontal scrolling constrains the body to the viewport width, which lets the
        // wrapping texts in the empty state and info note wrap instead of growing sideways.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = CreateBody()
        };
        Grid.SetRow(scrollViewer, 1);
        grid.Children.Add(scrollViewer);

        var footer = CreateFooter();
        Grid.SetRow(footer, 2);
        grid.Children.Add(footer);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// The title, subtitle and icon button use localization keys. The button's command binding lets
    /// the view model close the modal; the footer button binds the same command.
    /// </summary>
    private static Border CreateHeader()
    {
        var header = new Border
        {
            Padding = new Thickness(24, 20),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        BindResource(header, Border.BorderBrushProperty, "BorderBrush");

        // The star column lets the titles take the spare width, while the Auto column keeps the 32
        // by 32 close button at the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var titles = new StackPanel();
        titles.Children.Add(CreateLocalizedText("Past Predictions", 18, "TextPrimaryBrush", FontWeight.SemiBold));
        titles.Children.Add(CreateLocalizedText("Historical forecast accuracy and comparison to actual results", 13, "TextSecondaryBrush"));
        Grid.SetColumn(titles, 0);
        grid.Children.Add(titles);

        var closeButton = new Button { Width = 32, Height = 32 };
        closeButton.Classes.Add("icon-button");
        closeButton.Bind(Button.CommandProperty, new Binding("ClosePastPredictionsModalCommand"));
        closeButton.Content = CreateIcon(
            "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z",
            16, "TextSecondaryBrush");
        Grid.SetColumn(closeButton, 1);
        grid.Children.Add(closeButton);

        header.Child = grid;
        return header;
    }

    /// <summary>
    /// Instance method because the table and chart sections it calls use instance members. The
    /// sections' visibility bindings decide which of them appear, and the 20-unit spacing separates
    /// only the visible ones.
    /// </summary>
    private StackPanel CreateBody()
    {
        var body = new StackPanel { Spacing = 20, Margin = new Thickness(24) };
        body.Children.Add(CreateSummaryCards());
        body.Children.Add(CreatePredictionTypeLegend());
        body.Children.Add(CreateEmptyState());
        body.Children.Add(CreatePredictionsTable());
        body.Children.Add(CreateChartSection());
        body.Children.Add(CreateInfoNote());
        return body;
    }

    /// <summary>
    /// Three equal star columns. The margins 0,0,8,0 then 4,0,4,0 then 8,0,0,0 give each gap 8+4=12
    /// units, and the outer edges stay flush.
    /// </summary>
    private static Grid CreateSummaryCards()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };
        grid.Bind(IsVisibleProperty, new Binding("HasPastPredictions"));

        var overallCard = CreateCard(new Thickness(0, 0, 8, 0));
        var overallStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
        overallStack.Children.Add(CreateLocalizedText("Overall Accuracy", 12, "TextSecondaryBrush",
            horizontalAlignment: HorizontalAlignment.Center));
        overallStack.Children.Add(CreateBoundText("PastPredictionsOverallAccuracy", 24, "TextPrimaryBrush", FontWeight.Bold,
            HorizontalAlignment.Center));

        // The trend text and its description both bind to PastPredictionsTrendColor through the
        // converter, so the two always show the same colour.
        var trend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4
        };
        var trendText = new TextBlock { FontSize = 12, FontWeight = FontWeight.Bold };
        trendText.Bind(TextBlock.TextProperty, new Binding("PastPredictionsTrendText"));
        trendText.Bind(TextBlock.ForegroundProperty, new Binding("PastPredictionsTrendColor") { Converter = ColorToBrushConverter });
        trend.Children.Add(trendText);
        var trendDescription = new TextBlock { FontSize = 12 };
        trendDescription.Bind(TextBlock.TextProperty, new Binding("PastPredictionsTrendDescription"));
        trendDescription.Bind(TextBlock.ForegroundProperty, new Binding("PastPredictionsTrendColor") { Converter = ColorToBrushConverter });
        trend.Children.Add(trendDescription);
        overallStack.Children.Add(trend);

        overallCard.Child = overallStack;
        Grid.SetColumn(overallCard, 0);
        grid.Children.Add(overallCard);

        // The live and backtested cards differ only in label, count path, count brush, caption and
        // margin, so both are built by CreateCountCard.
        var liveCard = CreateCountCard("Live Predictions", "LivePredictionsCount", "PrimaryBrush", "validated",
            new Thickness(4, 0, 4, 0));
        Grid.SetColumn(liveCard, 1);
        grid.Children.Add(liveCard);

        var backtestedCard = CreateCountCard("Backtested", "BacktestedPredictionsCount", "VioletBrush", "simulated",
            new Thickness(8, 0, 0, 0));
        Grid.SetColumn(backtestedCard, 2);
        grid.Children.Add(backtestedCard);

        return grid;
    }

    /// <summary>
    /// labelKey and captionKey are localization keys, while countPath is a binding path on the
    /// DataContext. The label and caption both use the same 12-point size, with different theme
    /// brushes.
    /// </summary>
    private static Border CreateCountCard(string labelKey, string countPath, string countBrushKey, string captionKey, Thickness margin)
    {
        var card = CreateCard(margin);
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
        stack.Children.Add(CreateLocalizedText(labelKey, 12, "TextSecondaryBrush",
            horizontalAlignment: HorizontalAlignment.Center));
        stack.Children.Add(CreateBoundText(countPath, 24, countBrushKey, FontWeight.Bold, HorizontalAlignment.Center));
        stack.Children.Add(CreateLocalizedText(captionKey, 12, "TextTertiaryBrush",
            horizontalAlignment: HorizontalAlignment.Center));
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Shares the HasPastPredictions gate with the cards and table. The two legend items use the
    /// same brush keys as the live and backtested count values.
    /// </summary>
    private static Border CreatePredictionTypeLegend()
    {
        var border = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12) };
        BindResource(border, Border.BackgroundProperty, "SurfaceAltBrush");
        border.Bind(IsVisibleProperty, new Binding("HasPastPredictions"));

        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(CreateLegendItem("PrimaryBrush", "Live Prediction", "(Made before the period, then validated)"));
        stack.Children.Add(CreateLegendItem("VioletBrush", "Backtested", "(Simulated using historical data)"));

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// The 12-unit square with corner radius 6 renders as a circle filled with the given brush.
    /// Label and caption are vertically centred against it.
    /// </summary>
    private static StackPanel CreateLegendItem(string brushKey, string labelKey, string captionKey)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var dot = new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(6) };
        BindResource(dot, Border.BackgroundProperty, brushKey);
        item.Children.Add(dot);

        item.Children.Add(CreateLocalizedText(labelKey, 12, "TextSecondaryBrush",
            verticalAlignment: VerticalAlignment.Center));
        item.Children.Add(CreateLocalizedText(captionKey, 12, "TextTertiaryBrush",
            verticalAlignment: VerticalAlignment.Center));
        return item;
    }

    /// <summary>
    /// Shown only when there are no past predictions. Other sections use the same flag without the
    /// negation, so exactly one of the empty state and the data sections is visible at a time.
    /// </summary>
    private static Border CreateEmptyState()
    {
        var border = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(32) };
        BindResource(border, Border.BackgroundProperty, "SurfaceAltBrush");
        // The leading exclamation mark is the Avalonia binding negation operator, which inverts
        // the bound boolean.
        border.Bind(IsVisibleProperty, new Binding("!HasPastPredictions"));

        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 12 };

        var iconCircle = new Border
        {
            Width = 56,
            Height = 56,
            CornerRadius = new CornerRadius(28),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(iconCircle, Border.BackgroundProperty, "BackgroundBrush");
        iconCircle.Child = CreateIcon(
            "M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z",
            28, "TextTertiaryBrush");
        stack.Children.Add(iconCircle);

        stack.Children.Add(CreateLocalizedText("No Past Predictions", 16, "TextPrimaryBrush", FontWeight.SemiBold,
            HorizontalAlignment.Center));

        // The message comes from the view model rather than a localization key. Centring, the
        // 400-unit maximum width and wrapping keep longer messages readable.
        var message = CreateBoundText("PastPredictionsEmptyMessage", 13, "TextSecondaryBrush",
            horizontalAlignment: HorizontalAlignment.Center);
        message.TextAlignment = TextAlignment.Center;
        message.MaxWidth = 400;
        message.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(message);

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// The header row is built once and is not a bound item. ItemsControl then generates one row
    /// per element of PastPredictions beneath it.
    /// </summary>
    private Border CreatePredictionsTable()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        BindResource(border, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(border, Border.BorderBrushProperty, "BorderBrush");
        border.Bind(IsVisibleProperty, new Binding("HasPastPredictions"));

        var stack = new StackPanel();

        var headerRow = new Border
        {
            Padding = new Thickness(16, 12),
            CornerRadius = new CornerRadius(8, 8, 0, 0)
        };
        BindResource(headerRow, Border.BackgroundProperty, "SurfaceAltBrush");

        // Nine fixed columns totalling 820 units. These columns do not shrink, and header cells
        // line up with item rows only if those rows use the same widths.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("100,80,100,100,80,100,100,80,80") };
        string[] headers =
        {
            "Period", "Type", "Forecast Rev", "Actual Rev", "Accuracy",
            "Forecast Exp", "Actual Exp", "Accuracy", "Confidence"
        };
        // Cells from index 2 onward, Forecast Rev through Confidence, are right-aligned. Period
        // and Type at indexes 0 and 1 stretch. The key Accuracy appears twice because revenue and
        // expenses each have an accuracy column.
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = CreateLocalizedText(headers[i], 11, "TextSecondaryBrush", FontWeight.SemiBold,
                i >= 2 ? HorizontalAlignment.Right : HorizontalAlignment.Stretch);
            Grid.SetColumn(cell, i);
            headerGrid.Children.Add(cell);
        }
        headerRow.Child = headerGrid;
        stack.Children.Add(headerRow);

        // The template ignores both the item and namescope arguments and builds a fresh row per
        // item. The generated container supplies each PastPredictionItemViewModel as the row's
        // DataContext, so the row's bindings resolve per item.
        var items = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PastPredictionItemViewModel>((_, _) => BuildPastPredictionRow())
        };
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding("PastPredictions"));
        stack.Children.Add(items);

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// The chart section has its own HasPastPredictionsChart flag, so it can be hidden while the
    /// table is shown.
    /// </summary>
    private Border CreateChartSection()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16)
        };
        BindResource(border, Border.BackgroundProperty, "SurfaceBrush");
        BindResource(border, Border.BorderBrushProperty, "BorderBrush");
        border.Bind(IsVisibleProperty, new Binding("HasPastPredictionsChart"));

        var stack = new StackPanel { Spacing = 12 };

        // The title, series and both axes all come from view-model bindings. The height is fixed
        // at 220 because the surrounding StackPanel gives no height constraint. The ZoomMode flags
        // enable panning along both axes.
        var chart = new CartesianChart
        {
            Height = 220,
            ZoomMode = ZoomAndPanMode.PanX | ZoomAndPanMode.PanY,
            TooltipPosition = TooltipPosition.Top
        };
        chart.Bind(CartesianChart.TitleProperty, new Binding("PastPredictionsChartTitle"));
        chart.Bind(CartesianChart.SeriesProperty, new Binding("PastPredictionsChartSeries"));
        chart.Bind(CartesianChart.XAxesProperty, new Binding("PastPredictionsChartXAxes"));
        chart.Bind(CartesianChart.YAxesProperty, new Binding("PastPredictionsChartYAxes"));
        // These are the only chart inputs that leave this control. The context menu's open state
        // and position come from view-model bindings, and nothing in this control sets them.
        chart.PointerPressed += OnChartPointerPressed;
        chart.PointerReleased += OnChartPointerReleased;
        stack.Children.Add(chart);

        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 20,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        legend.Children.Add(CreateChartLegendItem("PrimaryBrush", "Revenue Accuracy"));
        legend.Children.Add(CreateChartLegendItem("VioletBrush", "Expenses Accuracy"));
        stack.Children.Add(legend);

        border.Child = stack;
        return border;
    }

    /// <summary>
    /// A 12 by 3 bar in the series brush, vertically centred next to an 11-point localized label.
    /// </summary>
    private static StackPanel CreateChartLegendItem(string brushKey, string labelKey)
    {
        var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };

        var line = new Border
        {
            Width = 12,
            Height = 3,
            CornerRadius = new CornerRadius(1),
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(line, Border.BackgroundProperty, brushKey);
        item.Children.Add(line);

        item.Children.Add(CreateLocalizedText(labelKey, 11, "TextSecondaryBrush",
            verticalAlignment: VerticalAlignment.Center));
        return item;
    }

    /// <summary>
    /// Icon in an Auto column and wrapping text in the star column. The top alignment and 2-unit
    /// top margin keep the icon level with the first line when the text wraps onto several lines.
    /// </summary>
    private static Border CreateInfoNote()
    {
        var border = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(16) };
        BindResource(border, Border.BackgroundProperty, "SurfaceAltBrush");
        border.Bind(IsVisibleProperty, new Binding("HasPastPredictions"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var icon = CreateIcon(
            "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z",
            18, "TextTertiaryBrush");
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 12, 0);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = CreateLocalizedText(
            "Live predictions were made before the forecast period began and then compared to actual results. Backtested predictions were simulated using historical data to help calibrate the forecasting model. Both types contribute to the overall accuracy measurement.",
            12, "TextSecondaryBrush");
        text.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        border.Child = grid;
        return border;
    }

    /// <summary>
    /// Right-aligned primary button bound to the same close command as the header icon.
    /// </summary>
    private static Border CreateFooter()
    {
        var footer = new Border
        {
            Padding = new Thickness(24, 16),
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        BindResource(footer, Border.BorderBrushProperty, "BorderBrush");

        var closeButton = new Button { HorizontalAlignment = HorizontalAlignment.Right };
        closeButton.Classes.Add("primary-button");
        closeButton.Bind(Button.CommandProperty, new Binding("ClosePastPredictionsModalCommand"));

        var closeText = new TextBlock();
        SetLocalizedText(closeText, "Close");
        closeButton.Content = closeText;

        footer.Child = closeButton;
        return footer;
    }

    /// <summary>
    /// The export and reset-zoom entries are switched on as fixed values. Visibility, position and
    /// every command are bound to the view model.
    /// </summary>
    private static ChartContextMenu CreateChartContextMenu()
    {
        var menu = new ChartContextMenu();
        menu.Bind(ChartContextMenu.IsOpenProperty, new Binding("IsChartContextMenuOpen"));
        menu.Bind(ChartContextMenu.MenuXProperty, new Binding("ChartContextMenuX"));
        menu.Bind(ChartContextMenu.MenuYProperty, new Binding("ChartContextMenuY"));
        menu.Bind(ChartContextMenu.SaveChartAsImageCommandProperty, new Binding("SaveChartAsImageCommand"));
        menu.Bind(ChartContextMenu.ExportToGoogleSheetsCommandProperty, new Binding("ExportChartToGoogleSheetsCommand"));
        menu.Bind(ChartContextMenu.ExportToExcelCommandProperty, new Binding("ExportChartToExcelCommand"));
        menu.Bind(ChartContextMenu.ResetChartZoomCommandProperty, new Binding("ResetChartZoomCommand"));
        menu.Bind(ChartContextMenu.CloseCommandProperty, new Binding("CloseChartContextMenuCommand"));
        menu.ShowExportOptions = true;
        menu.ShowResetZoom = true;
        return menu;
    }

    /// <summary>
    /// Common rounded, padded card on the alt surface brush. Each caller supplies its margin to set
    /// the gaps between sibling cards.
    /// </summary>
    private static Border CreateCard(Thickness margin)
    {
        var card = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Margin = margin
        };
        BindResource(card, Border.BackgroundProperty, "SurfaceAltBrush");
        return card;
    }

    /// <summary>
    /// Parses the path data into a Geometry each time it is called, and sizes the icon as a square
    /// of the given side.
    /// </summary>
    private static PathIcon CreateIcon(string data, double size, string brushKey)
    {
        var icon = new PathIcon { Data = Geometry.Parse(data), Width = size, Height = size };
        BindResource(icon, PathIcon.ForegroundProperty, brushKey);
        return icon;
    }

    /// <summary>
    /// key is passed to SetLocalizedText, not shown directly. When fontWeight is null, the
    /// TextBlock keeps whatever weight it would otherwise inherit or default to.
    /// </summary>
    private static TextBlock CreateLocalizedText(string key, double fontSize, string brushKey,
        FontWeight? fontWeight = null,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment verticalAlignment = VerticalAlignment.Stretch)
    {
        var textBlock = new TextBlock
        {
            FontSize = fontSize,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment
        };
        if (fontWeight is { } weight)
            textBlock.FontWeight = weight;
        SetLocalizedText(textBlock, key);
        BindResource(textBlock, TextBlock.ForegroundProperty, brushKey);
        return textBlock;
    }

    /// <summary>
    /// Same as CreateLocalizedText, except the text is bound to a DataContext path and no vertical
    /// alignment can be set.
    /// </summary>
    private static TextBlock CreateBoundText(string path, double fontSize, string brushKey,
        FontWeight? fontWeight = null,
        HorizontalAlignment horizontalAlignment = HorizontalAlignment.Stretch)
    {
        var textBlock = new TextBlock
        {
            FontSize = fontSize,
            HorizontalAlignment = horizontalAlignment
        };
        if (fontWeight is { } weight)
            textBlock.FontWeight = weight;
        textBlock.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(textBlock, TextBlock.ForegroundProperty, brushKey);
        return textBlock;
    }

    /// <summary>
    /// Evaluates the localization markup extension by hand, with no service provider. A result that
    /// is a binding is attached so the text follows it; any other value is set once as its string
    /// form, and a null result leaves the text null.
    /// </summary>
    private static void SetLocalizedText(TextBlock textBlock, string key)
    {
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            textBlock.Bind(TextBlock.TextProperty, binding);
        else
            textBlock.Text = value?.ToString();
    }

    /// <summary>
    /// GetResourceObservable looks the key up through the control's resource scope and pushes new
    /// values when that resource changes. Binding to it keeps the property in step with the current
    /// resources instead of a one-time lookup.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }
}
