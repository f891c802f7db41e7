using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Controls;

/// <summary>A modal's title, subtitle and close button.</summary>
public class ModalHeader : UserControl
{
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<ModalHeader, string?>(nameof(Title));
    public static readonly StyledProperty<string?> SubtitleProperty = AvaloniaProperty.Register<ModalHeader, string?>(nameof(Subtitle));
    public static readonly StyledProperty<ICommand?> CloseCommandProperty = AvaloniaProperty.Register<ModalHeader, ICommand?>(nameof(CloseCommand));

    public static readonly StyledProperty<object?> HeaderContentProperty = AvaloniaProperty.Register<ModalHeader, object?>(nameof(HeaderContent));

    /// <summary>Extra content under the title (an id, a badge).</summary>
    public object? HeaderContent { get => GetValue(HeaderContentProperty); set => SetValue(HeaderContentProperty, value); }

    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Subtitle { get => GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public ICommand? CloseCommand { get => GetValue(CloseCommandProperty); set => SetValue(CloseCommandProperty, value); }

    public ModalHeader()
    {
        var title = new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, new Binding(nameof(Title)) { Source = this });
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimaryBrush"));
        var subtitle = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
        subtitle.Bind(TextBlock.TextProperty, new Binding(nameof(Subtitle)) { Source = this });
        subtitle.Bind(IsVisibleProperty, new Binding(nameof(Subtitle)) { Source = this, Converter = Avalonia.Data.Converters.StringConverters.IsNotNullOrEmpty });
        subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("TextSecondaryBrush"));
        var extra = new ContentControl();
        extra.Bind(ContentProperty, new Binding(nameof(HeaderContent)) { Source = this });
        var close = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Top, Classes = { "icon-button" } };
        close.Bind(Button.CommandProperty, new Binding(nameof(CloseCommand)) { Source = this });
        Grid.SetColumn(close, 1);
        var border = new Border
        {
            Padding = new Thickness(24, 20, 16, 16),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { new StackPanel { Spacing = 4, Children = { title, subtitle, extra } }, close } }
        };
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("BorderBrush"));
        Content = border;
    }
}
