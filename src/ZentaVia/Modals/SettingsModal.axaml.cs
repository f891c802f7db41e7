/*
 * Loads the modal's markup, then gives both lists code-built item templates so their rows come
 * from builder methods.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ZentaVia.Modals;

public partial class SettingsModal : UserControl
{
    public SettingsModal()
    {
        InitializeComponent();
        // Both lambda arguments are ignored, so each session row is built the same way, whatever
        // its data item.
        SessionsList.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSessionItem(NullServiceProvider.Instance));
        CategoryRulesList.ItemTemplate = new FuncDataTemplate<object>(BuildCategoryRuleRow);
    }
}
