using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>
/// Modal displayed when currency preference cannot be saved and requires user intervention.
/// Shows when exchange rates cannot be fetched or preference save fails.
/// </summary>
public partial class CurrencyErrorModal : UserControl
{
    public CurrencyErrorModal()
    {
        // Loads the controls declared in the paired markup; without it the modal shows nothing.
        this.InitializeComponent();
    }
}
