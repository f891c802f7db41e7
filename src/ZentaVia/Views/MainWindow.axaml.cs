/*
 * Runs the main window. At construction it builds a navigation button for each entry in Pages and
 * adds each view from Modals to ModalLayer. A static _current lets Navigate be called from other
 * code. Each navigation creates a new page and view model, after the previous page is asked to
 * save and clean up. ShowCompany reacts to company changes by switching between the welcome panel
 * and the company controls, and opens the first page when none is shown. Creating and opening
 * company files go through CompanyManager; errors while opening appear in WelcomeError.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Models.Telemetry;
using ZentaVia.Localization;
using ZentaVia.Modals;
using ZentaVia.Services;
using ZentaVia.Controls.Dashboard;
using ZentaVia.ViewModels;
using ZentaVia.ViewModels.Dashboard;

namespace ZentaVia.Views;

/// <summary>
/// The program's window: the page navigation on the left, the chosen page beside it, and the modals above both.
/// With no company open it offers to create or open one.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Both the create and open pickers are limited to files ending in .zentavia.
    /// </summary>
    private static readonly FilePickerFileType CompanyFileType = new("ZentaVia company") { Patterns = ["*.zentavia"] };

    /// <summary>One entry per page in the build: its title and how to make its view with its view model.</summary>
    private static readonly (string Title, Func<Control> Create)[] Pages =
    [
        ("Dashboard", () => new DashboardPage { DataContext = new DashboardPageViewModel() }),
        ("Insights", () => new InsightsPage { DataContext = new AnalyticsPageViewModel() }),
        ("Customers", () => new CustomersPage { DataContext = new CustomersPageViewModel() }),
        ("Assets", () => new AssetsPage { DataContext = new AssetsPageViewModel() }),
        ("Revenue", () => new RevenuePage { DataContext = new RevenuePageViewModel() }),
        ("Receipts", () => new ReceiptsPage { DataContext = new ReceiptsPageViewModel() }),
        ("Suppliers", () => new SuppliersPage { DataContext = new SuppliersPageViewModel() }),
        ("Rental Inventory", () => new RentalInventoryPage { DataContext = new RentalInventoryPageViewModel() }),
        ("Bank Matching", () => new BankMatchingPage { DataContext = new BankMatchingPageViewModel() }),
        ("Products", () => new ProductsPage { DataContext = new ProductsPageViewModel() }),
        ("Stock Levels", () => new StockLevelsPage { DataContext = new StockLevelsViewModel() }),
        ("Stock Adjustments", () => new StockAdjustmentsPage { DataContext = new StockAdjustmentsPageViewModel() }),
        ("Invoices", () => new InvoicesPage { DataContext = new InvoicesPageViewModel() }),
        ("Quotes", () => new QuotesPage { DataContext = new QuotesPageViewModel() }),
        ("Expenses", () => new ExpensesPage { DataContext = new ExpensesPageViewModel() }),
        ("Employees", () => new EmployeesPage { DataContext = new EmployeesPageViewModel() }),
        ("Reports", () => new ReportsPage { DataContext = new ReportsPageViewModel() }),
    ];

    /// <summary>The modal views, each bound to its App-level view model.</summary>
    private static readonly Func<Control>[] Modals =
    [
        () => new EditCompanyModal { DataContext = App.EditCompanyModalViewModel },
        () => new SaveErrorModal { DataContext = App.CompanyManager },
        () => new CustomerModals { DataContext = App.CustomerModalsViewModel },
        () => new AssetModals { DataContext = App.AssetModalsViewModel },
        () => new ExpenseModals { DataContext = App.ExpenseModalsViewModel },
        () => new SupplierModals { DataContext = App.SupplierModalsViewModel },
        () => new RentalAvailabilityModal { DataContext = App.RentalAvailabilityViewModel },
        () => new RentalRecordsModals { DataContext = App.RentalRecordsModalsViewModel },
        () => new SettingsModal { DataContext = App.SettingsModalViewModel },
        () => new SwitchAccountModal { DataContext = App.SwitchAccountModalViewModel },
        () => new UpdateEmailModal { DataContext = App.UpdateEmailModalViewModel },
        () => new BankMatchModals { DataContext = App.BankMatchModalsViewModel },
        () => new RevenueFormModal { DataContext = App.RevenueModalsViewModel },
        () => new ReceiptsModals { DataContext = App.ReceiptModalsViewModel },
        () => new ProductModals { DataContext = App.ProductModalsViewModel },
        () => new StockAdjustmentsModals { DataContext = App.StockAdjustmentsModalsViewModel },
        () => new QuoteModals { DataContext = App.QuoteModalsViewModel },
        () => new InvoiceModals { DataContext = App.InvoiceModalsViewModel },
        () => new InvoiceTemplateDesignerModal { DataContext = App.InvoiceTemplateDesignerViewModel },
        () => new EmployeeModals { DataContext = App.EmployeeModalsViewModel },
        () => new PayRunModals { DataContext = App.PayRunModalsViewModel },
        () => new YearEndModal { DataContext = App.YearEndModalViewModel },
        () => new SendToAccountantModal { DataContext = App.SendToAccountantModalViewModel },
        () => new QuickBooksImportModal { DataContext = App.QuickBooksImportModalViewModel },
        () => new ImportFilePromptModal { DataContext = App.ImportFilePromptModalViewModel },
        () => new ImportMappingDialog { DataContext = App.ImportMappingDialogViewModel },
        () => new ConfirmModal { DataContext = App.ConfirmModalViewModel },
        () => new WidgetCatalogPanel { DataContext = App.WidgetCatalogViewModel },
        () => new FinishingUpdateModal { DataContext = App.UpdateViewModel },
    ];

    /// <summary>
    /// Starts without a company file.
    /// </summary>
    public MainWindow() : this(null)
    {
    }

    /// <param name="companyFile">A company file to open at start, as given on the command line.</param>
    public MainWindow(string? companyFile)
    {
        InitializeComponent();
        // Set before anything can navigate; the most recently built window is the one Navigate
        // uses.
        _current = this;
        // The buttons follow the order of Pages, so button 0 is Dashboard, which ShowCompany
        // relies on. Each button passes its untranslated title to Navigate.
        foreach (var (title, _) in Pages)
        {
            var button = new Button { Content = title.Translate(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Classes = { "ghost" } };
            button.Click += (_, _) => Navigate(title);
            Navigation.Children.Add(button);
        }
        UpdatePanel.DataContext = App.UpdateViewModel;
        // Every modal is built once, here, and stays in ModalLayer; each one shows itself through
        // its own view model.
        foreach (var create in Modals)
            ModalLayer.Children.Add(create());
        BindShortcuts();
        // Shortcuts are rebuilt whenever their keys change in Settings.
        KeyboardShortcuts.Changed += (_, _) => BindShortcuts();
        AuthService.Instance.AccountChanged += (_, _) => ShowAccount();
        ShowAccount();

        App.CompanyManager.CompanyChanged += (_, _) => ShowCompany();
        App.CompanyManager.CompanyDataChanged += (_, _) => ShowCompany();
        // After an import, the current page is recreated with a new view model so it shows the
        // imported data. An empty title matches no page and does nothing.
        App.ImportMappingDialogViewModel.Imported += (_, _) => Navigate(App.UndoRedoManager.CurrentPage ?? "");
        // The file is opened before ShowCompany, so the final call reflects the result. That call
        // also sets up the window when no file was given.
        if (companyFile != null)
            Open(companyFile);
        ShowCompany();
    }

    /// <summary>The window's keyboard shortcuts, with the keys set in Settings.</summary>
    private void BindShortcuts()
    {
        // Every name in KeyboardShortcuts.All needs an entry here, or the lookup below throws.
        var commands = new Dictionary<string, Action>
        {
            ["Undo"] = App.UndoRedoManager.Undo,
            ["Redo"] = App.UndoRedoManager.Redo,
            ["Settings"] = () => _ = App.SettingsModalViewModel.OpenAsync(),
            ["SwitchAccount"] = () => _ = App.SwitchAccountModalViewModel.OpenAsync(),
        };
        // Clearing first keeps a rebind from adding a second binding for the same command.
        KeyBindings.Clear();
        foreach (var (name, _, _) in KeyboardShortcuts.All)
            KeyBindings.Add(new KeyBinding { Gesture = KeyboardShortcuts.Gesture(name), Command = new RelayCommand(commands[name]) });
    }

    private void ShowAccount() =>
        SwitchAccountButton.Content = AuthService.Instance.AccountName is { } name ? "Account: {0}".TranslateFormat(name) : "Sign in".Translate();

    private static MainWindow? _current;

    /// <summary>Shows the page with this title (a page's link to another page).</summary>
    public static void Navigate(string title)
    {
        // Array.Find returns a default tuple when no title matches; its Create is null, so unknown
        // titles and a missing window are ignored.
        if (_current == null || Array.Find(Pages, p => p.Title == title).Create is not { } create)
            return;
        // The title is recorded so the import handler above can return to this page.
        App.UndoRedoManager.CurrentPage = title;
        _current.ShowPage(create());
    }

    private void ShowCompany()
    {
        var data = App.CompanyManager.CompanyData;
        Welcome.IsVisible = data == null;
        // The navigation and company controls are shown only while a company is open.
        CompanyPanel.IsVisible = Navigation.IsVisible = CloseCompanyButton.IsVisible = QuickBooksButton.IsVisible = data != null;
        CompanyButton.Content = data?.Settings.Company.Name;
        Title = data == null ? "ZentaVia" : $"{data.Settings.Company.Name} - ZentaVia";
        // With no company, the page is removed. Otherwise, when no page is shown, the first
        // navigation button is clicked in code so that opening a company goes through the same
        // path as a user click. Later data changes leave the current page alone.
        if (data == null)
            ShowPage(null);
        else if (PageHost.Content == null)
            Navigation.Children[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>
    /// Before being replaced, an expenses page is asked to save (not awaited) and a sortable page's
    /// view model is cleaned up.
    /// </summary>
    private void ShowPage(Control? page)
    {
        (PageHost.Content as ExpensesPage)?.RequestSaveAsync();
        ((PageHost.Content as Control)?.DataContext as SortablePageViewModelBase)?.Cleanup();
        PageHost.Content = page;
    }

    private void Open(string path)
    {
        try
        {
            App.CompanyManager.OpenCompany(path);
            WelcomeError.Text = null;
        }
        catch (Exception ex)
        {
            // The failure is logged and shown on the welcome panel; WelcomeError is cleared again
            // after a successful open.
            App.ErrorLogger.LogError(ex, ErrorCategory.FileSystem, "MainWindow.Open");
            WelcomeError.Text = "Unable to open {0}: {1}".TranslateFormat(path, ex.Message);
        }
    }

    /// <summary>
    /// async void because it is an event handler. A cancelled picker, or a file with no local path,
    /// returns without creating anything.
    /// </summary>
    private async void OnCreateCompany(object? sender, RoutedEventArgs e)
    {
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Create company".Translate(),
            SuggestedFileName = "My Company",
            DefaultExtension = "zentavia",
            FileTypeChoices = [CompanyFileType]
        });
        if (file?.TryGetLocalPath() is not { } path)
            return;
        // The company is named after the file, so "Shop.zentavia" becomes "Shop". The edit modal
        // then opens so the other details can be filled in.
        App.CompanyManager.CreateCompany(path, Path.GetFileNameWithoutExtension(path));
        App.EditCompanyModalViewModel.OpenModal();
    }

    private async void OnOpenCompany(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open company".Translate(),
            FileTypeFilter = [CompanyFileType]
        });
        // Only the first chosen file is opened.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            Open(path);
    }

    private void OnEditCompany(object? sender, RoutedEventArgs e) => App.EditCompanyModalViewModel.OpenModal();

    private void OnSettings(object? sender, RoutedEventArgs e) => _ = App.SettingsModalViewModel.OpenAsync();

    private void OnSwitchAccount(object? sender, RoutedEventArgs e) => _ = App.SwitchAccountModalViewModel.OpenAsync();

    private void OnProductUpdates(object? sender, RoutedEventArgs e) => App.UpdateEmailModalViewModel.Open();

    private void OnImportQuickBooks(object? sender, RoutedEventArgs e) => App.QuickBooksImportModalViewModel.Open();

    private void OnCloseCompany(object? sender, RoutedEventArgs e) => App.CompanyManager.CloseCompany();
}
