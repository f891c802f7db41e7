using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class SettingsModal : UserControl
{
    public SettingsModal()
    {
        InitializeComponent();
    }
}
