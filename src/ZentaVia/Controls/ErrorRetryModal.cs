using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using ZentaVia.Localization;

namespace ZentaVia.Controls;

/// <summary>
/// An error with Cancel and Retry; while <see cref="IsBusy"/> it shows the busy title and message instead.
/// </summary>
public class ErrorRetryModal : UserControl
{
    public static readonly StyledProperty<bool> IsOpenProperty = AvaloniaProperty.Register<ErrorRetryModal, bool>(nameof(IsOpen));
    public static readonly StyledProperty<string?> TitleProperty = AvaloniaProperty.Register<ErrorRetryModal, string?>(nameof(Title));
    public static readonly StyledProperty<string?> MessageProperty = AvaloniaProperty.Register<ErrorRetryModal, string?>(nameof(Message));
    public static readonly StyledProperty<bool> IsBusyProperty = AvaloniaProperty.Register<ErrorRetryModal, bool>(nameof(IsBusy));
    public static readonly StyledProperty<string?> BusyTitleProperty = AvaloniaProperty.Register<ErrorRetryModal, string?>(nameof(BusyTitle));
    public static readonly StyledProperty<string?> BusyMessageProperty = AvaloniaProperty.Register<ErrorRetryModal, string?>(nameof(BusyMessage));
    public static readonly StyledProperty<ICommand?> DismissCommandProperty = AvaloniaProperty.Register<ErrorRetryModal, ICommand?>(nameof(DismissCommand));
    public static readonly StyledProperty<ICommand?> RetryCommandProperty = AvaloniaProperty.Register<ErrorRetryModal, ICommand?>(nameof(RetryCommand));

    public bool IsOpen { get => GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public string? Title { get => GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Message { get => GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public bool IsBusy { get => GetValue(IsBusyProperty); set => SetValue(IsBusyProperty, value); }
    public string? BusyTitle { get => GetValue(BusyTitleProperty); set => SetValue(BusyTitleProperty, value); }
    public string? BusyMessage { get => GetValue(BusyMessageProperty); set => SetValue(BusyMessageProperty, value); }
    public ICommand? DismissCommand { get => GetValue(DismissCommandProperty); set => SetValue(DismissCommandProperty, value); }
    public ICommand? RetryCommand { get => GetValue(RetryCommandProperty); set => SetValue(RetryCommandProperty, value); }

    /// <summary>Whether a backdrop click or Escape dismisses the modal.</summary>
    public bool AllowLightDismiss
    {
        get => _overlay.CloseOnBackdropClick;
        set => _overlay.CloseOnBackdropClick = _overlay.CloseOnEscape = value;
    }

    private readonly ModalOverlay _overlay = new();

    public ErrorRetryModal()
    {
        _overlay.Bind(ModalOverlay.IsOpenProperty, Own(nameof(IsOpen)));
        _overlay.Bind(ModalOverlay.ClosingCommandProperty, Own(nameof(DismissCommand)));

        var title = Text(18, FontWeight.SemiBold, "TextPrimaryBrush");
        title.Bind(TextBlock.TextProperty, BusyOr(nameof(Title), nameof(BusyTitle)));
        var message = Text(14, FontWeight.Normal, "TextSecondaryBrush");
        message.Bind(TextBlock.TextProperty, BusyOr(nameof(Message), nameof(BusyMessage)));
        var spinner = new LoadingSpinner();
        spinner.Bind(LoadingSpinner.IsSpinningProperty, Own(nameof(IsBusy)));
        spinner.Bind(IsVisibleProperty, Own(nameof(IsBusy)));

        var cancel = new Button { Content = "Cancel".Translate(), Classes = { "secondary-button" } };
        cancel.Bind(Button.CommandProperty, Own(nameof(DismissCommand)));
        var retry = new Button { Content = "Retry".Translate(), Classes = { "primary-button" } };
        retry.Bind(Button.CommandProperty, Own(nameof(RetryCommand)));
        var actions = new StackPanel { Classes = { "modal-actions" }, Children = { cancel, retry } };
        actions.Bind(IsVisibleProperty, new Binding(nameof(IsBusy)) { Source = this, Converter = BoolConverters.Not });

        _overlay.ModalContent = new Border
        {
            Width = 420,
            Classes = { "modal-card" },
            Child = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = { title, message, spinner, actions } }
        };
        AllowLightDismiss = false;
        Content = _overlay;
    }

    private Binding Own(string property) => new(property) { Source = this };

    /// <summary>The <paramref name="busy"/> text while <see cref="IsBusy"/>, else the <paramref name="normal"/> one.</summary>
    private MultiBinding BusyOr(string normal, string busy) => new()
    {
        Bindings = { Own(nameof(IsBusy)), Own(normal), Own(busy) },
        Converter = new FuncMultiValueConverter<object?, object?>(v => v.First() is true ? v.Last() : v.ElementAt(1))
    };

    private static TextBlock Text(double size, FontWeight weight, string brush)
    {
        var text = new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Left };
        text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable(brush));
        return text;
    }
}
