/*
 * Code-behind for a modal view; its constructor only loads its markup.
 */
using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class CurrencyLoadingModal : UserControl
{
    public CurrencyLoadingModal()
    {
        InitializeComponent();
    }
}
