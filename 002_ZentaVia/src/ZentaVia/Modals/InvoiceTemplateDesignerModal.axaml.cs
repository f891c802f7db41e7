using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using ZentaVia.ViewModels;

namespace ZentaVia.Modals;

/// <summary>The invoice template list; its cards are built by <c>BuildTemplateCard</c>, the active one outlined.</summary>
public partial class InvoiceTemplateDesignerModal : UserControl
{
    public InvoiceTemplateDesignerModal()
    {
        InitializeComponent();
        TemplateList.ItemTemplate = new FuncDataTemplate<InvoiceTemplateCardViewModel>((_, _) =>
        {
            var card = BuildTemplateCard();
            card.BindClass("active", new Binding(nameof(InvoiceTemplateCardViewModel.IsActive)), null!);
            return card;
        });
    }
}
