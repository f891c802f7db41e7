using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ZentaVia.Modals;

public partial class ReceiptsModals : UserControl
{
    public ReceiptsModals()
    {
        InitializeComponent();
        ReviewImagesList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)XamlClosure_58.Build_14(null!));
        ReviewImagesList.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)XamlClosure_58.Build_15(null!));
        LineItemsList.ItemTemplate = new FuncDataTemplate<ViewModels.ReceiptLineItemViewModel>((_, _) => (Control)LineItemRowTemplate.Build(null!));
    }
}
