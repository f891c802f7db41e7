using Avalonia.Controls;

namespace ZentaVia.Modals;

/// <summary>
/// Modal shown during file import. It shows a header, a list of points with
/// check icons, an option checkbox, and Cancel and confirm actions.
/// </summary>
public partial class ImportFilePromptModal : UserControl
{
    public ImportFilePromptModal()
    {
        // Loads the paired XAML layout; without it the modal stays empty.
        InitializeComponent();
    }
}
