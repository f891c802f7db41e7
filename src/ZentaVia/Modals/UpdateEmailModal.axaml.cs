/*
 * Avalonia user control whose constructor builds its layout from companion XAML markup.
 */
using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class UpdateEmailModal : UserControl
{
    public UpdateEmailModal() => InitializeComponent(true);
}
