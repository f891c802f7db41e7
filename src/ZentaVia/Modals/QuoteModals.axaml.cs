using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The quote modals: form, view and filter, bound to <see cref="ViewModels.QuoteModalsViewModel"/>.</summary>
public partial class QuoteModals : UserControl
{
    public QuoteModals()
    {
        // Loads the controls declared in the paired QuoteModals.axaml markup.
        InitializeComponent();
    }
}
