using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class ReceiptsModals : UserControl
{
    public ReceiptsModals()
    {
        InitializeComponent();
    }
}
