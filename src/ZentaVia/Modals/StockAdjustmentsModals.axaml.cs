using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>
/// Code-behind for StockAdjustmentsModals.axaml
/// </summary>
public partial class StockAdjustmentsModals : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StockAdjustmentsModals"/> class.
    /// </summary>
    public StockAdjustmentsModals()
    {
        // Loads the XAML layout; named controls stay null until this call runs.
        InitializeComponent();
    }
}
