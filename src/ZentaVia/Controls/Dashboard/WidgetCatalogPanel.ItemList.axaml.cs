using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;

namespace ZentaVia.Controls.Dashboard;

/// <summary>
/// Code-behind for widget catalog panel.
/// </summary>
public partial class WidgetCatalogPanel : UserControl;
