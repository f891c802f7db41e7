using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>The invoice template list; its cards are built by <c>BuildTemplateCard</c>.</summary>
public partial class InvoiceTemplateDesignerModal : UserControl
{
    public InvoiceTemplateDesignerModal()
    {
        InitializeComponent();
        // Each list item gets a fresh card whose bindings read that item's view model.
        TemplateList.ItemTemplate = new FuncDataTemplate<InvoiceTemplateCardViewModel>((_, _) => BuildTemplateCard());
    }
}
