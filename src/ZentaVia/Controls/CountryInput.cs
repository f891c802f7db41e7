using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using ZentaVia.Localization;

namespace ZentaVia.Controls;

/// <summary>Chooses a country by name.</summary>
public class CountryInput : UserControl
{
    public static readonly StyledProperty<string?> SelectedCountryNameProperty =
        AvaloniaProperty.Register<CountryInput, string?>(nameof(SelectedCountryName), defaultBindingMode: BindingMode.TwoWay);

    public string? SelectedCountryName { get => GetValue(SelectedCountryNameProperty); set => SetValue(SelectedCountryNameProperty, value); }

    public static IReadOnlyList<string> Countries { get; } =
    [
        "Argentina", "Australia", "Austria", "Bahamas", "Barbados", "Belgium", "Bermuda", "Brazil", "Bulgaria", "Canada",
        "Chile", "China", "Colombia", "Costa Rica", "Croatia", "Cyprus", "Czech Republic", "Denmark", "Dominican Republic",
        "Egypt", "Estonia", "Finland", "France", "Germany", "Ghana", "Greece", "Hong Kong", "Hungary", "Iceland", "India",
        "Indonesia", "Ireland", "Israel", "Italy", "Jamaica", "Japan", "Kenya", "Latvia", "Lithuania", "Luxembourg",
        "Malaysia", "Malta", "Mexico", "Morocco", "Netherlands", "New Zealand", "Nigeria", "Norway", "Pakistan", "Panama",
        "Peru", "Philippines", "Poland", "Portugal", "Romania", "Saudi Arabia", "Singapore", "Slovakia", "Slovenia",
        "South Africa", "South Korea", "Spain", "Sweden", "Switzerland", "Taiwan", "Thailand", "Trinidad and Tobago",
        "Turkey", "Ukraine", "United Arab Emirates", "United Kingdom", "United States", "Uruguay", "Vietnam"
    ];

    public CountryInput()
    {
        var combo = new ComboBox { ItemsSource = Countries, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, PlaceholderText = "Select country".Translate(), Classes = { "form-combobox" } };
        combo.Bind(ComboBox.SelectedItemProperty, new Binding(nameof(SelectedCountryName)) { Source = this, Mode = BindingMode.TwoWay });
        Content = combo;
    }
}
