// Stand-in for the CartesianChart control of the package LiveChartsCore.SkiaSharpView.Avalonia: the served build is
// made for Avalonia 11 and fails on 12. It holds only the members the program sets, and draws the chart with the
// served LiveChartsCore.SkiaSharpView package (SKCartesianChart): series, axes and title stay the real LiveCharts types.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using LiveChartsCore.Kernel;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.Avalonia;

public class CartesianChart : Control
{
    public static readonly StyledProperty<IEnumerable<ISeries>?> SeriesProperty =
        AvaloniaProperty.Register<CartesianChart, IEnumerable<ISeries>?>(nameof(Series));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> XAxesProperty =
        AvaloniaProperty.Register<CartesianChart, IEnumerable<ICartesianAxis>?>(nameof(XAxes));

    public static readonly StyledProperty<IEnumerable<ICartesianAxis>?> YAxesProperty =
        AvaloniaProperty.Register<CartesianChart, IEnumerable<ICartesianAxis>?>(nameof(YAxes));

    public static readonly StyledProperty<IChartElement?> TitleProperty =
        AvaloniaProperty.Register<CartesianChart, IChartElement?>(nameof(Title));

    private Bitmap? _image;

    static CartesianChart() => AffectsRender<CartesianChart>(SeriesProperty, XAxesProperty, YAxesProperty, TitleProperty);

    public IEnumerable<ISeries>? Series { get => GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }

    public IEnumerable<ICartesianAxis>? XAxes { get => GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }

    public IEnumerable<ICartesianAxis>? YAxes { get => GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }

    public IChartElement? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public ZoomAndPanMode ZoomMode { get; set; }

    public TooltipPosition TooltipPosition { get; set; }

    /// <summary>The chart as drawn at the given size.</summary>
    public SKCartesianChart Snapshot(int width, int height) => new()
    {
        Width = width, Height = height, Background = SKColors.Transparent, Title = Title as LiveChartsCore.VisualElements.VisualElement,
        Series = Series ?? [], XAxes = XAxes ?? [new Axis()], YAxes = YAxes ?? [new Axis()],
    };

    public override void Render(DrawingContext context)
    {
        var (width, height) = ((int)Bounds.Width, (int)Bounds.Height);
        if (width <= 0 || height <= 0)
            return;
        using var image = Snapshot(width, height).GetImage();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        _image?.Dispose();
        _image = new Bitmap(png.AsStream());
        context.DrawImage(_image, new Rect(0, 0, width, height));
    }
}
