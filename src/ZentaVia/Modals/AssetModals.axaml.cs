/*
 * Avalonia user control whose constructor only loads its markup, adding no other behavior.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

public partial class AssetModals : UserControl
{
    public AssetModals()
    {
        // Named children defined in the markup exist only after this call.
        InitializeComponent();
    }
}
