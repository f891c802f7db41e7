using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>The customer, dates, lines, tax and notes of an invoice or quote.</summary>
public partial class SalesForm : UserControl
{
    public SalesForm()
    {
        // The markup holds the whole form; this class adds no behaviour of its own.
        InitializeComponent();
    }
}
