/*
 * Headless Avalonia tests of the Customers page, driven through the shared App customer modals and
 * a fresh CustomersPageViewModel. Each test first creates a company in a new folder, and
 * CompanyWith adds every customer through the Add form, so records follow the same save path as a
 * user's. ShowPage mounts the page in a real window, so the DravonexTable exists and its paging
 * text and page buttons can be checked alongside the view model. WaitFor pumps the dispatcher for
 * searches that apply later.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.Services;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class CustomersTests
{
    /// <summary>
    /// One App-wide instance, so every add, edit and validation check below goes through the same
    /// form state.
    /// </summary>
    private static CustomerModalsViewModel Modals => App.CustomerModalsViewModel;

    /// <summary>A new company with these customers, added through the Add Customer form.</summary>
    private static void CompanyWith(params string[] names)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        foreach (var name in names)
        {
            // Each customer goes through open, fill and save in turn, as a user would add them.
            Modals.OpenAddModal();
            Modals.Name = name;
            // The phone comes from the name length: "Dana Lee" and "Bea Moss" give 555-0008, "Eve
            // Stone" 555-0009, "Carl Ivers" 555-0010 and "Alpha Foods" 555-0011, which fixes the
            // order of a Phone sort.
            Modals.Phone = $"555-{name.Length:0000}";
            Modals.SaveCommand.Execute(null);
        }
    }

    /// <summary>The Customers page as the main window shows it.</summary>
    private static (CustomersPageViewModel Page, DravonexTable Table, Window Window) ShowPage()
    {
        var page = new CustomersPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new CustomersPage { DataContext = page } };
        window.Show();
        // Single() also asserts that the page holds exactly one table.
        return (page, window.GetVisualDescendants().OfType<DravonexTable>().Single(), window);
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Up to 20 slices of 100 ms, about two seconds, then one final check so a timeout fails
        // with a plain assertion.
        for (var i = 0; i < 20 && !condition(); i++)
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);
        Assert.True(condition());
    }

    private static string[] Shown(CustomersPageViewModel page) => page.Customers.Select(c => c.Name).ToArray();

    [AvaloniaFact]
    public void Table_pages_and_sorts_the_customers()
    {
        CompanyWith("Dana Lee", "Alpha Foods", "Carl Ivers", "Bea Moss", "Eve Stone");
        var (page, table, window) = ShowPage();
        // Five customers at two per page give three pages, with the first page in name order.
        page.PageSize = 2;
        Assert.Equal(["Alpha Foods", "Bea Moss"], Shown(page));
        Assert.Equal("Showing 1-2 of 5 customers", table.PaginationText);
        Assert.Equal([1, 2, 3], table.PageNumbers.Select(p => p.Number));
        Assert.False(table.CanGoToPreviousPage);

        // The third page button holds only the fifth customer.
        page.GoToPageCommand.Execute(table.PageNumbers[2]);
        window.UpdateLayout();
        Assert.Equal(["Eve Stone"], Shown(page));
        Assert.True(table.PageNumbers[2].IsCurrent);
        Assert.False(table.CanGoToNextPage);

        // The first click sorts names ascending and the second descending, so after returning to
        // page 1 the list starts Eve Stone, Dana Lee.
        page.SortCommand.Execute("Customer");
        page.SortCommand.Execute("Customer");
        page.CurrentPage = 1;
        Assert.Equal(["Eve Stone", "Dana Lee"], Shown(page));
        // Switching to another column starts again at Ascending. Bea Moss and Dana Lee share
        // 555-0008 and are expected in that order.
        page.SortCommand.Execute("Phone");
        Assert.Equal((SortDirection.Ascending, "Phone"), (page.SortDirection, page.SortColumn));
        Assert.Equal(["Bea Moss", "Dana Lee"], Shown(page));
        // Two more clicks go to Descending and then None, which gives back the plain name order.
        page.SortCommand.Execute("Phone");
        page.SortCommand.Execute("Phone");
        Assert.Equal(SortDirection.None, page.SortDirection);
        Assert.Equal(["Alpha Foods", "Bea Moss"], Shown(page));
    }

    [AvaloniaFact]
    public void Search_forgives_a_slip_and_clearing_it_shows_everyone()
    {
        CompanyWith("Alpha Foods", "Bea Moss", "Carl Ivers");
        var (page, table, _) = ShowPage();
        // The extra "s" is a typo, yet the search still finds Bea Moss. Results arrive after a
        // delay, so the test waits for them.
        table.SearchQuery = "bea mosss";
        WaitFor(() => page.Customers.Count == 1);
        Assert.Equal("Bea Moss", page.Customers[0].Name);
        Assert.True(table.HasActiveSearchOrFilters);

        table.SearchQuery = "zzzz";
        WaitFor(() => page.Customers.Count == 0);
        Assert.True(table.ShowEmptyState);
        table.ClearSearchCommand.Execute(null);
        WaitFor(() => page.Customers.Count == 3);
    }

    [AvaloniaFact]
    public void Hidden_column_stays_hidden_in_a_new_page_until_reset()
    {
        CompanyWith("Alpha Foods");
        var first = new CustomersPageViewModel();
        // Hiding the column and calling Cleanup stores the choice, so the next page view model
        // starts with it.
        first.ShowPhoneColumn = false;
        first.Cleanup();

        var second = new CustomersPageViewModel();
        Assert.False(second.ShowPhoneColumn);
        Assert.True(second.ShowAddressColumn);
        second.ResetColumnVisibilityCommand.Execute(null);
        // After the reset, a brand-new page shows the column again.
        Assert.True(new CustomersPageViewModel().ShowPhoneColumn);
    }

    [AvaloniaFact]
    public async Task Add_edit_and_delete_are_saved_and_undone()
    {
        CompanyWith("Alpha Foods", "Bea Moss");
        var (page, _, _) = ShowPage();
        var data = App.CompanyManager.CompanyData!;
        // IDs are given in the order the customers were added.
        Assert.Equal(["CUS-001", "CUS-002"], data.Customers.Select(c => c.Id));

        // Row 1 is Bea Moss in name order. The edit is saved into the same Customer object that
        // data.Customers holds.
        page.EditCustomerCommand.Execute(page.Customers[1]);
        Modals.Name = "Bea Moss-Hart";
        Modals.SaveCommand.Execute(null);
        Assert.Equal("Bea Moss-Hart", data.Customers[1].Name);
        App.UndoRedoManager.Undo();
        Assert.Equal("Bea Moss", data.Customers[1].Name);

        // The delete waits for the confirm dialog, so it is started without await and finished
        // after the dialog is answered.
        var delete = page.DeleteCustomerCommand.ExecuteAsync(page.Customers[0]);
        Assert.True(App.ConfirmModalViewModel.IsOpen);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["Bea Moss"], Shown(page));
        // The deletion is already written to the company file on disk.
        Assert.DoesNotContain("Alpha Foods", File.ReadAllText(App.CompanyManager.FilePath!));

        App.UndoRedoManager.Undo();
        Assert.Equal(["Alpha Foods", "Bea Moss"], Shown(page));
        // Undo also rewrites the file with the customer restored.
        Assert.Contains("Alpha Foods", File.ReadAllText(App.CompanyManager.FilePath!));

        delete = page.DeleteCustomerCommand.ExecuteAsync(page.Customers[0]);
        // Cancelling the dialog ends the command with nothing removed.
        App.ConfirmModalViewModel.CancelCommand.Execute(null);
        await delete;
        Assert.Equal(2, data.Customers.Count);
    }

    [AvaloniaFact]
    public void Add_form_refuses_an_empty_name()
    {
        // With no names, the company has no customers.
        CompanyWith();
        Modals.OpenAddModal();
        // No error is shown before the first save attempt.
        Assert.Null(Modals.NameError);
        // A name of only spaces counts as empty, so the form stays open with an error.
        Modals.Name = "   ";
        Modals.SaveCommand.Execute(null);
        Assert.True(Modals.IsModalOpen);
        Assert.Equal("Enter the customer's name.", Modals.NameError);
        Assert.Empty(App.CompanyManager.CompanyData!.Customers);
    }
}
