using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace ZentaVia.Behaviors;

/// <summary>
/// Lets a TextBox take only numbers: digits, one decimal point where decimals are allowed, and a leading minus
/// where negatives are allowed.
/// </summary>
public static class NumericInputBehavior
{
    public static readonly AttachedProperty<bool> IsDecimalOnlyProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("IsDecimalOnly", typeof(NumericInputBehavior));

    public static readonly AttachedProperty<bool> IsIntegerOnlyProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("IsIntegerOnly", typeof(NumericInputBehavior));

    public static readonly AttachedProperty<bool> AllowNegativeProperty =
        AvaloniaProperty.RegisterAttached<TextBox, bool>("AllowNegative", typeof(NumericInputBehavior));

    static NumericInputBehavior()
    {
        IsDecimalOnlyProperty.Changed.AddClassHandler<TextBox>((box, _) => Attach(box));
        IsIntegerOnlyProperty.Changed.AddClassHandler<TextBox>((box, _) => Attach(box));
    }

    public static void SetIsDecimalOnly(TextBox element, bool value) => element.SetValue(IsDecimalOnlyProperty, value);
    public static bool GetIsDecimalOnly(TextBox element) => element.GetValue(IsDecimalOnlyProperty);
    public static void SetIsIntegerOnly(TextBox element, bool value) => element.SetValue(IsIntegerOnlyProperty, value);
    public static bool GetIsIntegerOnly(TextBox element) => element.GetValue(IsIntegerOnlyProperty);
    public static void SetAllowNegative(TextBox element, bool value) => element.SetValue(AllowNegativeProperty, value);
    public static bool GetAllowNegative(TextBox element) => element.GetValue(AllowNegativeProperty);

    private static void Attach(TextBox box)
    {
        box.RemoveHandler(InputElement.TextInputEvent, OnTextInput);
        box.AddHandler(InputElement.TextInputEvent, OnTextInput, RoutingStrategies.Tunnel);
    }

    private static void OnTextInput(object? sender, TextInputEventArgs e)
    {
        if (sender is not TextBox box || e.Text is null || !(GetIsDecimalOnly(box) || GetIsIntegerOnly(box)))
            return;
        var text = box.Text ?? "";
        var start = Math.Min(box.SelectionStart, box.SelectionEnd);
        var result = text.Remove(start, Math.Abs(box.SelectionEnd - box.SelectionStart)).Insert(start, e.Text);
        if (!IsNumber(result, GetIsDecimalOnly(box) && !GetIsIntegerOnly(box), GetAllowNegative(box)))
            e.Handled = true;
    }

    private static bool IsNumber(string text, bool decimals, bool negative)
    {
        if (negative && text.StartsWith('-'))
            text = text[1..];
        var point = text.IndexOf('.');
        return text.All(c => char.IsAsciiDigit(c) || (decimals && c == '.')) && (point < 0 || point == text.LastIndexOf('.'));
    }
}
