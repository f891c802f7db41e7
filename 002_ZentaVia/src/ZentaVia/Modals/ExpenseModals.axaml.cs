using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class ExpenseModals : UserControl
{
}
