/*
 * Supplier page tests drive the shared App-level supplier modal view model to add and edit
 * suppliers in a fresh company. They then check the page's list, the rendered table rows, the
 * company file on disk and undo. Helpers create the company, show the page in a window and read
 * back names or row texts. Because the modal view model and company manager are static App state,
 * each test starts by creating a new company before anything else.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Controls.DravonexTable;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class SuppliersTests
{
    private static SupplierModalsViewModel Modals => App.SupplierModalsViewModel;

    private static void CompanyWith(params string[] names)
    {
        // Each call makes a company in a new temporary folder, so suppliers from earlier tests do
        // not carry over. Suppliers are saved in argument order, which gives ids SUP-001, SUP-002
        // and so on.
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        foreach (var name in names)
        {
            Modals.OpenAddModal();
            Modals.Name = name;
            Modals.Country = "Canada";
            Modals.PaymentTerms = "Net 30";
            Modals.SaveCommand.Execute(null);
        }
    }

    private static (SuppliersPageViewModel Page, Window Window) ShowPage()
    {
        var page = new SuppliersPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new SuppliersPage { DataContext = page } };
        window.Show();
        return (page, window);
    }

    private static string[] Shown(SuppliersPageViewModel page) => page.Suppliers.Select(s => s.Name).ToArray();

    /// <summary>
    /// Layout is updated first so the rows exist. The texts are gathered from the single table-rows
    /// control in visual order, with empty texts dropped. Each row gives initials, name, country
    /// and payment terms.
    /// </summary>
    private static string[] RowTexts(Window window)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Classes.Contains("table-rows"))
            .GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t != "").ToArray();
    }

    [AvaloniaFact]
    public async Task Add_edit_and_delete_are_shown_saved_and_undone()
    {
        CompanyWith("Acme Parts", "Bolt Supply");
        var (page, window) = ShowPage();
        var data = App.CompanyManager.CompanyData!;
        Assert.Equal(["SUP-001", "SUP-002"], data.Suppliers.Select(s => s.Id));
        Assert.Equal(["AP", "Acme Parts", "Canada", "Net 30", "BS", "Bolt Supply", "Canada", "Net 30"], RowTexts(window));

        // Editing loads the chosen supplier into the shared modal. Saving a contact shows it in
        // the table, and undo sets the contact back to empty.
        page.EditSupplierCommand.Execute(page.Suppliers[0]);
        Assert.Equal(("Acme Parts", "Canada"), (Modals.Name, Modals.Country));
        Modals.ContactPerson = "Jo Ray";
        Modals.SaveCommand.Execute(null);
        Assert.Contains("Jo Ray", RowTexts(window));
        App.UndoRedoManager.Undo();
        Assert.Equal("", data.Suppliers[0].ContactPerson);

        // The delete task waits on the confirm modal. It is started first and awaited only after
        // ConfirmCommand runs, or the test would block. The file checks show that both the
        // deletion and its undo are written to disk.
        var delete = page.DeleteSupplierCommand.ExecuteAsync(page.Suppliers[1]);
        Assert.True(App.ConfirmModalViewModel.IsOpen);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["Acme Parts"], Shown(page));
        Assert.DoesNotContain("Bolt Supply", File.ReadAllText(App.CompanyManager.FilePath!));
        App.UndoRedoManager.Undo();
        Assert.Equal(["Acme Parts", "Bolt Supply"], Shown(page));
        Assert.Contains("Bolt Supply", File.ReadAllText(App.CompanyManager.FilePath!));
    }

    [AvaloniaFact]
    public void Form_refuses_an_empty_name_and_a_logo_that_is_no_image()
    {
        CompanyWith();
        Modals.OpenAddModal();
        // A name of only whitespace counts as empty. The modal stays open with NameError set, and
        // no supplier is added.
        Modals.Name = " ";
        Modals.SaveCommand.Execute(null);
        Assert.True(Modals.IsModalOpen);
        Assert.Equal("Enter the supplier's name.", Modals.NameError);
        Assert.Empty(App.CompanyManager.CompanyData!.Suppliers);

        var notes = Path.Combine(TestApp.NewFolder(), "logo.txt");
        File.WriteAllText(notes, "not an image");
        // A text file given as a logo leaves HasLogo false and sets LogoMessage.
        Modals.LoadLogo(notes);
        Assert.False(Modals.HasLogo);
        Assert.NotNull(Modals.LogoMessage);
    }

    [AvaloniaFact]
    public void Search_finds_a_supplier_by_name_or_country()
    {
        CompanyWith("Acme Parts", "Bolt Supply");
        // The second supplier is moved to Mexico through the edit modal before the page is shown.
        // A lowercase query then matches it by country.
        Modals.OpenEditModal("SUP-002");
        Modals.Country = "Mexico";
        Modals.SaveCommand.Execute(null);
        var (page, window) = ShowPage();
        var table = window.GetVisualDescendants().OfType<DravonexTable>().Single();
        table.SearchQuery = "mexico";
        // The filter is applied later, on the dispatcher. The main loop runs in 100 ms slices, at
        // most 20 times (about 2 s), until one supplier is left.
        for (var i = 0; i < 20 && page.Suppliers.Count != 1; i++)
            Dispatcher.UIThread.MainLoop(new CancellationTokenSource(100).Token);
        Assert.Equal(["Bolt Supply"], Shown(page));
    }
}
