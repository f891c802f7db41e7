/*
 * The Avalonia application. It holds the program's shared managers, modal view models and table
 * column widths as static properties and loads its XAML and table styles. On desktop it opens the
 * main window and starts an update check. Static initializers run in declaration order, so a
 * property built from another must stay below it. UpdateService depends on ErrorLogger, and
 * UpdateViewModel depends on UpdateService.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;
using ZentaVia.Controls.ColumnWidths;
using ZentaVia.Core.Services;
using ZentaVia.Desktop.Services;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia;

public partial class App : Application
{
    /// <summary>
    /// The open company; the ApplyingUpdate handler saves through it before an install.
    /// </summary>
    public static CompanyManager CompanyManager { get; } = new();

    public static UndoRedoManager UndoRedoManager { get; } = new();

    public static ErrorLogger ErrorLogger { get; } = new();

    public static EditCompanyModalViewModel EditCompanyModalViewModel { get; } = new();

    public static ConfirmModalViewModel ConfirmModalViewModel { get; } = new();

    public static CustomerModalsViewModel CustomerModalsViewModel { get; } = new();

    /// <summary>
    /// A single static instance lives for the whole process, so the widths it holds last while the
    /// program runs.
    /// </summary>
    public static CustomersTableColumnWidths CustomersColumnWidths { get; } = new();

    public static SupplierModalsViewModel SupplierModalsViewModel { get; } = new();

    public static SuppliersTableColumnWidths SuppliersColumnWidths { get; } = new();

    public static RentalRecordsModalsViewModel RentalRecordsModalsViewModel { get; } = new();

    public static RentalAvailabilityViewModel RentalAvailabilityViewModel { get; } = new();

    public static RentalInventoryTableColumnWidths RentalInventoryColumnWidths { get; } = new();

    public static AssetModalsViewModel AssetModalsViewModel { get; } = new();

    public static AssetsTableColumnWidths AssetsColumnWidths { get; } = new();

    public static ViewModels.Dashboard.WidgetCatalogViewModel WidgetCatalogViewModel { get; } = new();

    /// <summary>
    /// Built with the ErrorLogger above, which is why that property must be declared first.
    /// </summary>
    public static IUpdateService UpdateService { get; } = new VelopackUpdateService(ErrorLogger);

    /// <summary>
    /// Wraps the same UpdateService instance whose ApplyingUpdate event
    /// OnFrameworkInitializationCompleted subscribes to.
    /// </summary>
    public static UpdateViewModel UpdateViewModel { get; } = new(UpdateService);

    public static BankMatchModalsViewModel BankMatchModalsViewModel { get; } = new();

    public static BankLinesTableColumnWidths BankLinesColumnWidths { get; } = new();

    public static MissingRecordsTableColumnWidths MissingRecordsColumnWidths { get; } = new();

    public static SettingsModalViewModel SettingsModalViewModel { get; } = new();

    public static SwitchAccountModalViewModel SwitchAccountModalViewModel { get; } = new();

    public static UpdateEmailModalViewModel UpdateEmailModalViewModel { get; } = new();

    public static ProductModalsViewModel ProductModalsViewModel { get; } = new();

    public static StockAdjustmentsModalsViewModel StockAdjustmentsModalsViewModel { get; } = new();

    public static ProductsTableColumnWidths ProductsColumnWidths { get; } = new();

    public static StockLevelsTableColumnWidths StockLevelsColumnWidths { get; } = new();

    public static StockAdjustmentsTableColumnWidths StockAdjustmentsColumnWidths { get; } = new();

    public static EmployeeModalsViewModel EmployeeModalsViewModel { get; } = new();

    public static EmployeesTableColumnWidths EmployeesColumnWidths { get; } = new();

    public static PayRunModalsViewModel PayRunModalsViewModel { get; } = new();

    public static YearEndModalViewModel YearEndModalViewModel { get; } = new();

    public static InvoiceModalsViewModel InvoiceModalsViewModel { get; } = new();

    public static InvoiceTemplateDesignerViewModel InvoiceTemplateDesignerViewModel { get; } = new();

    public static InvoicesTableColumnWidths InvoicesColumnWidths { get; } = new();

    public static RecurringInvoicesColumnWidths RecurringInvoicesColumnWidths { get; } = new();

    public static QuoteModalsViewModel QuoteModalsViewModel { get; } = new();

    public static QuotesTableColumnWidths QuotesColumnWidths { get; } = new();
    public static ExpenseModalsViewModel ExpenseModalsViewModel { get; } = new();

    public static ExpensesTableColumnWidths ExpensesColumnWidths { get; } = new();

    public static RevenueModalsViewModel RevenueModalsViewModel { get; } = new();

    public static RevenueTableColumnWidths RevenueColumnWidths { get; } = new();

    public static SendToAccountantModalViewModel SendToAccountantModalViewModel { get; } = new();

    public static ImportMappingDialogViewModel ImportMappingDialogViewModel { get; } = new();

    public static ImportFilePromptModalViewModel ImportFilePromptModalViewModel { get; } = new();

    public static QuickBooksImportModalViewModel QuickBooksImportModalViewModel { get; } = new();

    public static ReceiptModalsViewModel ReceiptModalsViewModel { get; } = new();

    public static ReceiptsTableColumnWidths ReceiptsColumnWidths { get; } = new();

    public override void Initialize()
    {
        // Loads App.axaml first, so the table styles added below come after the styles it
        // declares.
        AvaloniaXamlLoader.Load(this);
        // The TableStyles XAML is populated into a new Styles collection, with a
        // RootServiceProvider whose root object is that collection. The filled collection is then
        // added to the application's styles.
        var tableStyles = new Styles();
        CompiledAvaloniaXaml.TableStyles.Populate(new RootServiceProvider(tableStyles, XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null)), tableStyles);
        Styles.Add(tableStyles);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a main window, the save-before-install handler
        // and an update check.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Passes the first command-line argument to the window, or null when there are none or
            // Args is null.
            desktop.MainWindow = new MainWindow(desktop.Args?.FirstOrDefault());
            // Unsaved work is saved before the program closes to install; if that fails the update waits.
            UpdateService.ApplyingUpdate += (_, e) => e.Cancel = CompanyManager.CompanyData != null && !CompanyManager.SaveCompany();
            // The task is discarded so startup does not wait on the network; the save handler is
            // already attached by then.
            _ = UpdateViewModel.CheckForUpdates();
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>The root object that compiled XAML templates ask for, over Avalonia's root services.</summary>
    private sealed class RootServiceProvider(object root, IServiceProvider services) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// Both root properties return the same object, the collection being populated.
        /// </summary>
        public object RootObject => root;

        public object IntermediateRootObject => root;

        /// <summary>
        /// Answers IRootObjectProvider itself and passes every other request to Avalonia's
        /// services.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : services.GetService(serviceType);
    }
}
