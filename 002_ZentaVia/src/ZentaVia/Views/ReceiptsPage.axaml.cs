using Avalonia.Controls;

namespace ZentaVia.Views;

/// <summary>
/// Receipts page for viewing and downloading receipts.
/// </summary>
public partial class ReceiptsPage : UserControl
{
}
