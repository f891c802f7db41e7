using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class SupplierModals : UserControl
{
    public SupplierModals()
    {
        // The markup holds the whole modal; this class adds no behaviour of its own.
        InitializeComponent();
    }
}
