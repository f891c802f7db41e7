using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZentaVia.Controls;

/// <summary>A coloured strip with an icon, a message, an action button and a dismiss button, shown while <see cref="ShowBanner"/>.</summary>
public class InfoBanner : UserControl
{
    public static readonly StyledProperty<string?> MessageProperty = AvaloniaProperty.Register<InfoBanner, string?>(nameof(Message));
    public static readonly StyledProperty<string?> ActionTextProperty = AvaloniaProperty.Register<InfoBanner, string?>(nameof(ActionText));
    public static readonly StyledProperty<ICommand?> ActionCommandProperty = AvaloniaProperty.Register<InfoBanner, ICommand?>(nameof(ActionCommand));
    public static readonly StyledProperty<ICommand?> DismissCommandProperty = AvaloniaProperty.Register<InfoBanner, ICommand?>(nameof(DismissCommand));
    public static readonly StyledProperty<bool> ShowBannerProperty = AvaloniaProperty.Register<InfoBanner, bool>(nameof(ShowBanner));
    public static readonly StyledProperty<IBrush?> BannerBackgroundProperty = AvaloniaProperty.Register<InfoBanner, IBrush?>(nameof(BannerBackground));
    public static readonly StyledProperty<Thickness> BannerMarginProperty = AvaloniaProperty.Register<InfoBanner, Thickness>(nameof(BannerMargin));
    public static readonly StyledProperty<Geometry?> IconDataProperty = AvaloniaProperty.Register<InfoBanner, Geometry?>(nameof(IconData));

    public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public string? ActionText { get => GetValue(ActionTextProperty); set => SetValue(ActionTextProperty, value); }
    public ICommand? ActionCommand { get => GetValue(ActionCommandProperty); set => SetValue(ActionCommandProperty, value); }
    public ICommand? DismissCommand { get => GetValue(DismissCommandProperty); set => SetValue(DismissCommandProperty, value); }
    public bool ShowBanner { get => GetValue(ShowBannerProperty); set => SetValue(ShowBannerProperty, value); }
    public IBrush? BannerBackground { get => GetValue(BannerBackgroundProperty); set => SetValue(BannerBackgroundProperty, value); }
    public Thickness BannerMargin { get => GetValue(BannerMarginProperty); set => SetValue(BannerMarginProperty, value); }
    public Geometry? IconData { get => GetValue(IconDataProperty); set => SetValue(IconDataProperty, value); }

    public InfoBanner()
    {
        var icon = new PathIcon { Width = 18, Height = 18, Foreground = Brushes.White };
        icon.Bind(PathIcon.DataProperty, Own(nameof(IconData)));
        icon.Bind(IsVisibleProperty, new Binding(nameof(IconData)) { Source = this, Converter = ObjectConverters.IsNotNull });
        var message = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        message.Bind(TextBlock.TextProperty, Own(nameof(Message)));
        Grid.SetColumn(message, 1);
        var action = new Button { Foreground = Brushes.White, BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Background = Brushes.Transparent, Padding = new Thickness(12, 4) };
        action.Bind(ContentProperty, Own(nameof(ActionText)));
        action.Bind(Button.CommandProperty, Own(nameof(ActionCommand)));
        action.Bind(IsVisibleProperty, new Binding(nameof(ActionText)) { Source = this, Converter = StringConverters.IsNotNullOrEmpty });
        Grid.SetColumn(action, 2);
        var dismiss = new Button { Content = "✕", Foreground = Brushes.White, Classes = { "icon-button" } };
        dismiss.Bind(Button.CommandProperty, Own(nameof(DismissCommand)));
        dismiss.Bind(IsVisibleProperty, new Binding(nameof(DismissCommand)) { Source = this, Converter = ObjectConverters.IsNotNull });
        Grid.SetColumn(dismiss, 3);

        var banner = new Border
        {
            Padding = new Thickness(16, 10),
            CornerRadius = new CornerRadius(8),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { icon, message, action, dismiss }
            }
        };
        banner.Bind(Border.BackgroundProperty, Own(nameof(BannerBackground)));
        banner.Bind(Border.MarginProperty, Own(nameof(BannerMargin)));
        banner.Bind(IsVisibleProperty, Own(nameof(ShowBanner)));
        Content = banner;
    }

    private Binding Own(string property) => new(property) { Source = this };
}
