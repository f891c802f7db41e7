using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The invoice modals: form, view, payment and history, bound to <see cref="ViewModels.InvoiceModalsViewModel"/>.</summary>
public partial class InvoiceModals : UserControl
{
    public InvoiceModals()
    {
        // Loads the layout declared in the paired XAML file.
        InitializeComponent();
    }
}
