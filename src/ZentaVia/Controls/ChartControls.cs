using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Localization;

namespace ZentaVia.Controls;

/// <summary>Chooses how the page's charts are drawn (DataContext: ChartTypeOptions, SelectedChartType).</summary>
public class ChartTypeSelector : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);

    public ChartTypeSelector()
    {
        MinWidth = 120;
        Bind(ItemsSourceProperty, new Binding("ChartTypeOptions"));
        Bind(SelectedItemProperty, new Binding("SelectedChartType") { Mode = BindingMode.TwoWay });
    }
}

/// <summary>Chooses the page's date range (DataContext: DateRangeOptions, SelectedDateRange).</summary>
public class DateRangeSelector : ComboBox
{
    protected override Type StyleKeyOverride => typeof(ComboBox);

    public DateRangeSelector()
    {
        MinWidth = 150;
        Bind(ItemsSourceProperty, new Binding("DateRangeOptions"));
        Bind(SelectedItemProperty, new Binding("SelectedDateRange") { Mode = BindingMode.TwoWay });
    }
}

/// <summary>
/// The right-click menu of a chart, shown at (MenuX, MenuY) of its parent panel: save as image, export to Excel or
/// Google Sheets, reset zoom. A click beside it closes it.
/// </summary>
public class ChartContextMenu : Panel
{
    public static readonly StyledProperty<bool> IsOpenProperty = AvaloniaProperty.Register<ChartContextMenu, bool>(nameof(IsOpen));
    public static readonly StyledProperty<double> MenuXProperty = AvaloniaProperty.Register<ChartContextMenu, double>(nameof(MenuX));
    public static readonly StyledProperty<double> MenuYProperty = AvaloniaProperty.Register<ChartContextMenu, double>(nameof(MenuY));
    public static readonly StyledProperty<bool> ShowResetZoomProperty = AvaloniaProperty.Register<ChartContextMenu, bool>(nameof(ShowResetZoom));
    public static readonly StyledProperty<bool> ShowExportOptionsProperty = AvaloniaProperty.Register<ChartContextMenu, bool>(nameof(ShowExportOptions), true);
    public static readonly StyledProperty<bool> ShowGoogleSheetsExportProperty = AvaloniaProperty.Register<ChartContextMenu, bool>(nameof(ShowGoogleSheetsExport), true);
    public static readonly StyledProperty<ICommand?> SaveChartAsImageCommandProperty = AvaloniaProperty.Register<ChartContextMenu, ICommand?>(nameof(SaveChartAsImageCommand));
    public static readonly StyledProperty<ICommand?> ExportToGoogleSheetsCommandProperty = AvaloniaProperty.Register<ChartContextMenu, ICommand?>(nameof(ExportToGoogleSheetsCommand));
    public static readonly StyledProperty<ICommand?> ExportToExcelCommandProperty = AvaloniaProperty.Register<ChartContextMenu, ICommand?>(nameof(ExportToExcelCommand));
    public static readonly StyledProperty<ICommand?> ResetChartZoomCommandProperty = AvaloniaProperty.Register<ChartContextMenu, ICommand?>(nameof(ResetChartZoomCommand));
    public static readonly StyledProperty<ICommand?> CloseCommandProperty = AvaloniaProperty.Register<ChartContextMenu, ICommand?>(nameof(CloseCommand));

    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public double MenuX { get => GetValue(MenuXProperty); set => SetValue(MenuXProperty, value); }
    public double MenuY { get => GetValue(MenuYProperty); set => SetValue(MenuYProperty, value); }
    public bool ShowResetZoom { get => GetValue(ShowResetZoomProperty); set => SetValue(ShowResetZoomProperty, value); }
    public bool ShowExportOptions { get => GetValue(ShowExportOptionsProperty); set => SetValue(ShowExportOptionsProperty, value); }
    public bool ShowGoogleSheetsExport { get => GetValue(ShowGoogleSheetsExportProperty); set => SetValue(ShowGoogleSheetsExportProperty, value); }
    public ICommand? SaveChartAsImageCommand { get => GetValue(SaveChartAsImageCommandProperty); set => SetValue(SaveChartAsImageCommandProperty, value); }
    public ICommand? ExportToGoogleSheetsCommand { get => GetValue(ExportToGoogleSheetsCommandProperty); set => SetValue(ExportToGoogleSheetsCommandProperty, value); }
    public ICommand? ExportToExcelCommand { get => GetValue(ExportToExcelCommandProperty); set => SetValue(ExportToExcelCommandProperty, value); }
    public ICommand? ResetChartZoomCommand { get => GetValue(ResetChartZoomCommandProperty); set => SetValue(ResetChartZoomCommandProperty, value); }
    public ICommand? CloseCommand { get => GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

    private readonly Border _menu = new()
    {
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, MinWidth = 200,
        Padding = new Thickness(4), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
        BoxShadow = BoxShadows.Parse("0 4 16 0 #30000000")
    };

    public ChartContextMenu()
    {
        ZIndex = 300;
        Background = Brushes.Transparent;
        Bind(IsVisibleProperty, Own(nameof(IsOpen)));
        PointerPressed += (_, e) =>
        {
            if (e.Source == this)
                CloseCommand?.Execute(null);
        };
        _menu[!Border.BackgroundProperty] = _menu.GetResourceObservable("SurfaceBrush").ToBinding();
        _menu[!Border.BorderBrushProperty] = _menu.GetResourceObservable("BorderBrush").ToBinding();
        var items = new StackPanel();
        items.Children.Add(Item("Save as image", nameof(SaveChartAsImageCommand), nameof(ShowExportOptions)));
        items.Children.Add(Item("Export to Excel", nameof(ExportToExcelCommand), nameof(ShowExportOptions)));
        items.Children.Add(Item("Export to Google Sheets", nameof(ExportToGoogleSheetsCommand), nameof(ShowGoogleSheetsExport)));
        items.Children.Add(Item("Reset zoom", nameof(ResetChartZoomCommand), nameof(ShowResetZoom)));
        items.Children.Add(Item("Close", nameof(CloseCommand), null));
        _menu.Child = items;
        Children.Add(_menu);
        PropertyChanged += (_, e) =>
        {
            if (e.Property == MenuXProperty || e.Property == MenuYProperty)
                _menu.Margin = new Thickness(MenuX, MenuY, 0, 0);
        };
    }

    private Button Item(string text, string command, string? shownBy)
    {
        var button = new Button { Content = text.Translate(), HorizontalAlignment = HorizontalAlignment.Stretch, Classes = { "ghost" } };
        button.Bind(Button.CommandProperty, Own(command));
        if (shownBy != null)
            button.Bind(IsVisibleProperty, Own(shownBy));
        return button;
    }

    private Binding Own(string property) => new(property) { Source = this };
}
