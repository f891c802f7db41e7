using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The revenue add/edit modal around the revenue line rows.</summary>
public partial class RevenueFormModal : UserControl
{
    public RevenueFormModal()
    {
        // The markup holds the whole modal; this class adds no behaviour of its own.
        InitializeComponent();
    }
}
