using ZentaVia.ViewModels.Dashboard;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ZentaVia.Controls.Dashboard;

public partial class WidgetCatalogPanel : UserControl
{
}
