using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>
/// Code-behind for <see cref="FinishingUpdateModal"/>.
/// </summary>
public partial class FinishingUpdateModal : UserControl
{
    public FinishingUpdateModal()
    {
        // Loads the AXAML layout; named controls stay null until this runs.
        InitializeComponent();
    }
}
