using Avalonia.Controls;
using Avalonia.Controls.Templates;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

/// <summary>The Customers page: its rows are built by <see cref="CustomerRowTemplate"/>.</summary>
public partial class CustomersPage : UserControl
{
    public CustomersPage()
    {
        InitializeComponent();
        // Builds a new row for each item; the row's tooltips get a null service provider.
        Rows.ItemTemplate = new FuncDataTemplate<CustomerDisplayItem>((_, _) => (Control)CustomerRowTemplate.Build(null!));
    }
}
