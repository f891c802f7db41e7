/*
 * After the XAML loads, the constructor gives the review-images list its panel and image template
 * and the line-items list a row template built in code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace ZentaVia.Modals;

public partial class ReceiptsModals : UserControl
{
    public ReceiptsModals()
    {
        // This must run first, because it assigns the named list controls that the next lines
        // configure.
        InitializeComponent();
        ReviewImagesList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)ReviewImageTemplates.BuildItemsPanel(null!));
        ReviewImagesList.ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)ReviewImageTemplates.BuildImage(null!));
        LineItemsList.ItemTemplate = new FuncDataTemplate<ViewModels.ReceiptLineItemViewModel>((_, _) => (Control)LineItemRowTemplate.Build(null!));
    }
}
