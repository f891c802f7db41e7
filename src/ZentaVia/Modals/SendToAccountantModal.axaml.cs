using ZentaVia.Services;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace ZentaVia.Modals;

/// <summary>
/// Modal that collects the year and accountant info, builds the Send to
/// Accountant package, then either offers it as a zip download or emails it.
/// </summary>
public partial class SendToAccountantModal : UserControl
{
    public SendToAccountantModal()
    {
        // Loads the AXAML layout; named controls stay null until this call runs.
        InitializeComponent();
    }
}
