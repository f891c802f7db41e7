using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace ZentaVia.Controls;

/// <summary>A phone number with its country calling code.</summary>
public class PhoneInput : UserControl
{
    public static readonly StyledProperty<string?> SelectedCountryProperty =
        AvaloniaProperty.Register<PhoneInput, string?>(nameof(SelectedCountry), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<string?> PhoneNumberProperty =
        AvaloniaProperty.Register<PhoneInput, string?>(nameof(PhoneNumber), defaultBindingMode: BindingMode.TwoWay);

    public string? SelectedCountry { get => GetValue(SelectedCountryProperty); set => SetValue(SelectedCountryProperty, value); }
    public string? PhoneNumber { get => GetValue(PhoneNumberProperty); set => SetValue(PhoneNumberProperty, value); }

    /// <summary>Calling codes, each with the country it is shown for.</summary>
    public static IReadOnlyList<string> CallingCodes { get; } =
    [
        "+1 US/CA", "+44 GB", "+61 AU", "+64 NZ", "+353 IE", "+33 FR", "+49 DE", "+34 ES", "+39 IT", "+31 NL", "+41 CH",
        "+46 SE", "+47 NO", "+45 DK", "+52 MX", "+55 BR", "+91 IN", "+65 SG", "+852 HK", "+81 JP", "+86 CN", "+27 ZA"
    ];

    public PhoneInput()
    {
        var code = new ComboBox { ItemsSource = CallingCodes, Width = 110, Classes = { "form-combobox" } };
        code.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(SelectedCountry)) { Source = this, Mode = BindingMode.TwoWay });
        var number = new TextBox { MaxLength = 20, Margin = new Thickness(8, 0, 0, 0), PlaceholderText = "555 123 4567", Classes = { "form-input" } };
        number.Bind(TextBox.TextProperty, new Binding(nameof(PhoneNumber)) { Source = this, Mode = BindingMode.TwoWay });
        DockPanel.SetDock(code, Dock.Left);
        Content = new DockPanel { Children = { code, number } };
    }
}
