using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;

namespace ZentaVia.Behaviors;

/// <summary>A click anywhere on the border focuses the TextBox inside it.</summary>
public static class FocusOnClickBehavior
{
    public static readonly AttachedProperty<bool> FocusTextBoxOnClickProperty =
        AvaloniaProperty.RegisterAttached<Border, bool>("FocusTextBoxOnClick", typeof(FocusOnClickBehavior));

    static FocusOnClickBehavior()
    {
        FocusTextBoxOnClickProperty.Changed.AddClassHandler<Border>((border, e) =>
        {
            if (e.NewValue is true)
                border.PointerPressed += (_, _) => border.GetLogicalDescendants().OfType<TextBox>().FirstOrDefault()?.Focus();
        });
    }

    public static void SetFocusTextBoxOnClick(Border element, bool value) => element.SetValue(FocusTextBoxOnClickProperty, value);
    public static bool GetFocusTextBoxOnClick(Border element) => element.GetValue(FocusTextBoxOnClickProperty);
}
