using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The Stock levels page's filter modal.</summary>
public partial class StockLevelsFilterModal : UserControl
{
    public StockLevelsFilterModal()
    {
        // The markup holds the whole modal; this class adds no behaviour of its own.
        InitializeComponent();
    }
}
