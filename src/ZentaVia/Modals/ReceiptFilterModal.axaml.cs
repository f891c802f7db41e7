using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The Receipts page's filter modal.</summary>
public partial class ReceiptFilterModal : UserControl
{
    public ReceiptFilterModal()
    {
        // Loads the controls declared in the paired ReceiptFilterModal.axaml markup.
        InitializeComponent();
    }
}
