using Avalonia.Controls;

namespace ZentaVia.Views;

/// <summary>The asset register: totals, the assets table and its row actions.</summary>
public partial class AssetsPage : UserControl
{
    public AssetsPage()
    {
        // Loads the layout from the matching XAML; named controls exist only after this call.
        InitializeComponent();
    }
}
