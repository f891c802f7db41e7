using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace ZentaVia.Views;

[SuppressMessage(
    "Trimming",
    "IL2046:\'RequiresUnreferencedCode\' annotations must match across all interface implementations or overrides.",
    Justification = "AvaloniaUI framework limitation")]
public partial class ReportsPage : UserControl
{
    public ReportsPage()
    {
        InitializeComponent();
    }
}
