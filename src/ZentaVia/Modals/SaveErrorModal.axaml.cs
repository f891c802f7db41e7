/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace ZentaVia.Modals;

public partial class SaveErrorModal : UserControl
{
    public SaveErrorModal()
    {
        // Loads that markup; without it the control stays empty.
        InitializeComponent();
    }
}
