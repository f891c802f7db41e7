using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ZentaVia.Controls;
using ZentaVia.Core.Enums;
using ZentaVia.Services;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

public partial class RevenueModals : UserControl
{
    public RevenueModals()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
