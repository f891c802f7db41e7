using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Controls.Templates;
using ZentaVia.ViewModels;

namespace ZentaVia.Views;

/// <summary>The Invoices page: invoice rows by <c>BuildInvoiceRow</c>, recurring invoice rows by <c>BuildRecurringInvoiceRow</c>.</summary>
public partial class InvoicesPage : UserControl
{
    public InvoicesPage()
    {
        InitializeComponent();
        // One provider is shared by every row of both lists. It holds no per-row state.
        var services = new RowServices();
        InvoiceRows.ItemTemplate = new FuncDataTemplate<InvoiceDisplayItem>((_, _) => (Control)BuildInvoiceRow(services));
        RecurringRows.ItemTemplate = new FuncDataTemplate<RecurringInvoiceDisplayItem>((_, _) => (Control)BuildRecurringInvoiceRow(services));
    }

    /// <summary>The services the row builders' markup extensions ask for: resources are looked up in the application.</summary>
    private sealed class RowServices : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// Resource markup extensions search these parents, so row resources resolve from the
        /// application, not from the row. The ! assumes the application exists before rows are
        /// built.
        /// </summary>
        public IEnumerable<object> Parents => [Application.Current!];

        /// <summary>
        /// The provider answers only for interfaces it implements itself, such as the parent stack,
        /// and returns null for everything else.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
