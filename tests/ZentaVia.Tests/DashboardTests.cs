/*
 * Headless tests of the dashboard's stat cards, widget catalog, saved layout and chart menu.
 * OpenCompany builds a company with dated revenues and expenses around the first day of last
 * month, and Figure and Layout read widget values and row layouts back from a
 * DashboardPageViewModel. The layout tests pass through edit mode, cancel, save, reopen from disk
 * and reset, then check that a sample company keeps no layout. The chart test replaces the save
 * dialog, writes PNG and Excel files, and exports to Google Sheets through a local Python script
 * whose URL is passed in an environment variable.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using Xunit;
using ZentaVia.Controls.Dashboard;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.ViewModels.Dashboard;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class DashboardTests
{
    /// <summary>
    /// The first day of the previous month, so the "Last Month" range always contains R1, E1 and E2
    /// whatever today is.
    /// </summary>
    private static readonly DateTime LastMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);

    /// <summary>A company with revenue and expenses last month (one still scheduled) and one older revenue, opened in the program.</summary>
    private static string OpenCompany(bool sample = false)
    {
        var path = Path.Combine(TestApp.NewFolder(), "Acme.zentavia");
        App.CompanyManager.CreateCompany(path, "Acme");
        var data = App.CompanyManager.CompanyData!;
        data.IsSampleCompany = sample;
        // R1 is 2 × 600 = 1,200. R2 falls three months earlier, so only "All Time" counts its 999.
        data.Revenues.Add(new Revenue { Id = "R1", Date = LastMonth.AddDays(3), LineItems = [new LineItem { Quantity = 2, UnitPrice = 600 }] });
        data.Revenues.Add(new Revenue { Id = "R2", Date = LastMonth.AddMonths(-3), LineItems = [new LineItem { UnitPrice = 999 }] });
        // E1 is 300 plus 15 tax, 315. E2 is pending acceptance, and the expected totals leave out
        // its 50.
        data.Expenses.Add(new Expense { Id = "E1", Date = LastMonth.AddDays(5), Amount = 300, Tax = 15, Category = "Rent" });
        data.Expenses.Add(new Expense { Id = "E2", Date = LastMonth.AddDays(6), Amount = 50, IsPendingAcceptance = true });
        // The lists were changed directly rather than through a form, so the data is flagged as
        // changed here.
        data.MarkAsModified();
        return path;
    }

    /// <summary>
    /// Returns the displayed text of the one widget with this id; Single throws if the widget is
    /// absent or appears twice.
    /// </summary>
    private static string Figure(DashboardPageViewModel vm, string id) => vm.Layout.Widgets.Single(w => w.Definition.Id == id).Content.Value!;

    /// <summary>
    /// Turns the layout into rows of "id:size" strings, so two layouts compare by plain list
    /// equality.
    /// </summary>
    private static List<List<string>> Layout(DashboardPageViewModel vm) =>
        vm.Layout.Rows.Select(r => r.Widgets.Select(w => $"{w.Definition.Id}:{w.Size}").ToList()).ToList();

    [AvaloniaFact]
    public void Stat_cards_show_the_totals_of_the_chosen_range()
    {
        OpenCompany();
        var vm = new DashboardPageViewModel { SelectedDateRange = "Last Month" };
        var window = new Window { Content = new DashboardPage { DataContext = vm }, Width = 1200, Height = 900 };
        window.Show();

        // Revenue 1,200, expenses 315, and net profit 1,200 − 315 = 885.
        Assert.Equal(("$1,200.00", "$315.00", "$885.00"), (Figure(vm, "total-revenue"), Figure(vm, "total-expenses"), Figure(vm, "net-profit")));
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("$1,200.00", texts);
        // At least one cartesian chart control was built in the window.
        Assert.Contains(window.GetVisualDescendants(), v => v is LiveChartsCore.SkiaSharpView.Avalonia.CartesianChart);
        Assert.False(vm.ShowNoDataMessage);

        vm.SelectedDateRange = "All Time";
        // All Time adds R2: 1,200 + 999 = 2,199, and the visible text follows.
        Assert.Equal("$2,199.00", Figure(vm, "total-revenue"));
        Assert.Contains("$2,199.00", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        vm.SelectedDateRange = "This Month";
        // Nothing is dated this month, so the no-data message shows.
        Assert.True(vm.ShowNoDataMessage);
    }

    [AvaloniaFact]
    public void Widget_is_added_to_a_row_from_the_catalog_and_a_full_row_takes_none()
    {
        OpenCompany();
        var vm = new DashboardPageViewModel();
        var catalog = App.WidgetCatalogViewModel;
        var window = new Window { Content = new WidgetCatalogPanel { DataContext = catalog }, Width = 900, Height = 700 };
        window.Show();
        vm.Layout.EnterEditModeCommand.Execute(null);

        // The first row is already full, so the catalog marks every stat card as unable to fit.
        vm.Layout.OpenWidgetCatalogCommand.Execute(vm.Layout.Rows[0]);
        Assert.True(catalog.IsRowFull);
        Assert.All(catalog.StatCardItems, i => Assert.True(i.CannotFit));

        vm.Layout.AddRowCommand.Execute(null);
        // With no row given, the chosen widget lands in the last row, the empty one just added, as
        // the assertion below shows.
        vm.Layout.OpenWidgetCatalogCommand.Execute(null);
        Assert.False(catalog.IsRowFull);
        // Total revenue is already on the dashboard, so it is marked as added.
        Assert.True(catalog.StatCardItems.First(i => i.Definition.Id == "total-revenue").IsAlreadyAdded);
        // Runs pending UI jobs so the catalog's item buttons exist before the visual tree is
        // searched.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        var buttons = window.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("catalog-item-btn")).ToList();
        var customers = buttons.Single(b => ((CatalogItem)b.DataContext!).Definition.Id == "customers");
        // Executes the button's command with its parameter, as a click would.
        customers.Command!.Execute(customers.CommandParameter);

        Assert.False(catalog.IsOpen);
        Assert.Equal(["customers:1"], Layout(vm)[^1]);
        // The company has no customers, so the widget shows "0".
        Assert.Equal("0", Figure(vm, "customers"));
    }

    [AvaloniaFact]
    public void Layout_is_saved_with_the_company_cancelled_and_reset()
    {
        var path = OpenCompany();
        var vm = new DashboardPageViewModel();
        var layout = vm.Layout;
        var original = Layout(vm);
        layout.EnterEditModeCommand.Execute(null);
        // Widgets[3] is the fourth widget of the first row. Cancelling brings back the layout from
        // before edit mode.
        layout.RemoveWidgetCommand.Execute(layout.Rows[0].Widgets[3]);
        layout.CancelEditModeCommand.Execute(null);
        Assert.Equal(original, Layout(vm));

        layout.EnterEditModeCommand.Execute(null);
        layout.RemoveWidgetCommand.Execute(layout.Rows[0].Widgets[3]);
        // The row now holds sizes 1, 1 and 2, so widening the first widget to 3 does not fit.
        layout.Resize(layout.Rows[0].Widgets[2], 2);
        Assert.False(layout.Fits(layout.Rows[0].Widgets[0], 3));
        layout.SaveEditModeCommand.Execute(null);
        Assert.False(layout.IsEditMode);

        // Closing and reopening from the file shows that the saved layout is stored in the company
        // data.
        App.CompanyManager.CloseCompany();
        App.CompanyManager.OpenCompany(path);
        var reopened = new DashboardPageViewModel();
        Assert.Equal(["total-revenue:1", "total-expenses:1", "net-profit:2"], Layout(reopened)[0]);

        reopened.Layout.EnterEditModeCommand.Execute(null);
        // Resetting and saving gives back the same layout as before any change.
        reopened.Layout.ResetLayoutCommand.Execute(null);
        reopened.Layout.SaveEditModeCommand.Execute(null);
        Assert.Equal(original, Layout(new DashboardPageViewModel()));

        // In a sample company the notice shows, and a saved edit leaves DashboardLayout null.
        OpenCompany(sample: true);
        var sample = new DashboardPageViewModel();
        sample.Layout.EnterEditModeCommand.Execute(null);
        Assert.True(sample.ShowSampleCompanyNotice);
        sample.Layout.RemoveRowCommand.Execute(sample.Layout.Rows[0]);
        sample.Layout.SaveEditModeCommand.Execute(null);
        Assert.Null(App.CompanyManager.CompanyData!.DashboardLayout);
    }

    [AvaloniaFact]
    public void Chart_search_without_a_match_shows_no_charts()
    {
        OpenCompany();
        var catalog = App.WidgetCatalogViewModel;
        new DashboardPageViewModel().Layout.OpenWidgetCatalogCommand.Execute(null);
        // "payroll" matches no chart, while "CATEGORY" matches regardless of case. Clearing the
        // search brings back all four charts.
        catalog.ChartSearchText = "payroll";
        Assert.True(catalog.HasNoChartResults);
        Assert.Empty(catalog.FilteredChartItems);
        catalog.ChartSearchText = "CATEGORY";
        Assert.Equal(["expenses-by-category"], catalog.FilteredChartItems.Select(i => i.Definition.Id));
        catalog.ClearChartSearchCommand.Execute(null);
        Assert.Equal(4, catalog.FilteredChartItems.Count());
    }

    [AvaloniaFact]
    public async Task Chart_menu_saves_png_and_exports_to_excel_and_google_sheets()
    {
        OpenCompany();
        var folder = TestApp.NewFolder();
        var vm = new DashboardPageViewModel { SelectedDateRange = "Last Month" };
        // Replaces the save dialog. The file is named after the chart title and the requested
        // extension.
        vm.PickSavePath = (_, name, extension) => Task.FromResult<string?>(Path.Combine(folder, $"{name}.{extension}"));
        var chart = vm.Layout.Widgets.First(w => w.Definition.Id == "expenses-by-category");
        // Opens the context menu for this chart at the given coordinates; each command below acts
        // on it.
        vm.OpenChartContextMenu(chart, 10, 20);
        Assert.True(vm.IsChartContextMenuOpen);

        await vm.SaveChartAsImageCommand.ExecuteAsync(null);
        Assert.False(vm.IsChartContextMenuOpen);
        // The first four bytes match the PNG file signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(Path.Combine(folder, "Expenses by Category.png"))[..4]);
        await vm.ExportToExcelCommand.ExecuteAsync(null);
        using (var book = new XLWorkbook(Path.Combine(folder, "Expenses by Category.xlsx")))
            Assert.Equal(("Rent", 315.0), (book.Worksheet(1).Cell(2, 1).GetString(), book.Worksheet(1).Cell(2, 2).GetDouble()));

        var drive = TestApp.NewFolder();
        var server = StartSheetsServer(drive);
        // The opener setting is placed in the environment before the export runs.
        Environment.SetEnvironmentVariable("ZENTAVIA_OPENER", "true");
        try
        {
            await vm.ExportToGoogleSheetsCommand.ExecuteAsync(null);
        }
        finally
        {
            // The script is killed in finally, so it does not outlive a failed export.
            server.Kill();
            server.WaitForExit();
        }
        // The script writes the exported sheet as CSV into the drive folder. Carriage returns are
        // stripped so line endings do not matter.
        Assert.Equal(",Expenses\nRent,315", File.ReadAllText(Path.Combine(drive, "Expenses by Category-1.csv")).Replace("\r", "").Trim());
    }

    private static Process StartSheetsServer(string drive)
    {
        // The script path is reached by climbing five folders up from the test output folder.
        var script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/google-sheets/sheets_server.py"));
        // Binding port 0 lets the system pick a free port, which is released again for the Python
        // script to use.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" {port} \"{drive}\"") { RedirectStandardOutput = true })!;
        // Reading one line waits for the script's first output before the URL is published and
        // used.
        process.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("ZENTAVIA_GOOGLE_SHEETS_URL", $"http://127.0.0.1:{port}");
        return process;
    }
}
