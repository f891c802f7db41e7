using ZentaVia.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ZentaVia.Modals;

/// <summary>
/// Modal views for Revenue-related detail views.
/// </summary>
public partial class RevenueModals : UserControl
{
    public RevenueModals()
    {
        // Loads the paired XAML layout; without this call the control renders empty.
        InitializeComponent();
    }
}
