using ZentaVia.Controls;
using ZentaVia.Controls.Overlays;
using ZentaVia.Core.Data;
using ZentaVia.Core.Localization;
using ZentaVia.Core.Models;
using ZentaVia.Core.Services;
using ZentaVia.Utilities;
using ZentaVia.ViewModels;
using ZentaVia.ViewModels.Pages;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using NotificationType = ZentaVia.Controls.NotificationType;

namespace ZentaVia.Views;

/// <summary>
/// Code-behind for the QuotesPage.
/// </summary>
public partial class QuotesPage : UserControl
{
    public QuotesPage()
    {
        InitializeComponent();
    }
}
