/*
 * Code-behind whose expression-bodied constructor only loads the control's markup.
 */
using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class EmployeeModals : UserControl
{
    public EmployeeModals() => InitializeComponent();
}
