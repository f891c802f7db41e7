using ZentaVia.Controls;
using ZentaVia.Localization;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZentaVia.Modals;

/// <summary>
/// Year-end payroll modal. It shows the year's blocking issues and warnings,
/// takes the employer's filing details, lists the T4 amounts per employee with
/// the remittance totals, covers the Quebec RL-1, and exports the slips and the
/// file CRA needs.
/// </summary>
public partial class YearEndModal : UserControl
{
    public YearEndModal()
    {
        InitializeComponent();

        // Set after the markup loads. This local value replaces any DataContext that would be
        // inherited from the parent.
        DataContext = new YearEndModalViewModel();
    }
}
