using System.IO.Compression;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ClosedXML.Excel;
using Xunit;
using ZentaVia.Core.Models;
using ZentaVia.Modals;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

public class ImportTests
{
    /// <summary>
    /// The dialog is the one shared instance on App, so every test reaches it through Open instead
    /// of constructing it.
    /// </summary>
    private static ImportMappingDialogViewModel Dialog => App.ImportMappingDialogViewModel;

    /// <summary>
    /// Creates and opens a company file in a new folder, so each test starts with no customers,
    /// revenues or expenses; the returned data is the object the import writes into.
    /// </summary>
    private static Core.Data.CompanyData NewCompany()
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Shop");
        return App.CompanyManager.CompanyData!;
    }

    /// <summary>A workbook with these sheets, each given as rows of cells.</summary>
    private static string Workbook(params (string Name, object[][] Rows)[] sheets)
    {
        var path = Path.Combine(TestApp.NewFolder(), "export.xlsx");
        using var workbook = new XLWorkbook();
        foreach (var (name, rows) in sheets)
        {
            var sheet = workbook.AddWorksheet(name);
            // ClosedXML cells are 1-based, hence r + 1 and c + 1; an empty row array writes
            // nothing and leaves a blank spreadsheet row, such as the gap under the report titles.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
        }
        workbook.SaveAs(path);
        return path;
    }

    /// <summary>A QuickBooks customer contact list: report titles above the header, a leading blank column.</summary>
    private static (string, object[][]) CustomerList(string janeEmail = "jane@doe.example") => ("Customer Contact List",
    [
        ["Craft Co"], ["Customer Contact List"], ["All Dates"], [],
        ["", "Customer", "Phone Numbers", "Email", "Full Name", "Billing Address"],
        ["", "Jane Doe", "555-0101", janeEmail, "Jane Doe", "1 Main St"],
        ["", "Bob Ray", "555-0102", "bob@ray.example", "Bob Ray", "2 Side St"],
    ]);

    /// <summary>A QuickBooks sales detail report: product group rows, subtotal and total rows, a footer timestamp.</summary>
    private static (string, object[][]) SalesDetail() => ("Sales by Product Detail",
    [
        ["Craft Co"], ["Sales by Product/Service Detail"], ["January 2026"], [],
        ["", "Date", "Transaction Type", "Num", "Customer", "Memo/Description", "Qty", "Sales Price", "Amount", "Balance"],
        ["Widgets"],
        ["", new DateTime(2026, 1, 5), "Invoice", "1001", "Jane Doe", "Widget", 2, 50, 100, 100],
        ["", new DateTime(2026, 1, 9), "Sales Receipt", "1002", "Carl New", "Widget", 1, 50, 50, 150],
        ["Total for Widgets", "", "", "", "", "", 3, "", 150, ""],
        ["TOTAL", "", "", "", "", "", 3, "", 150, ""],
        [], ["Friday, Jan 30, 2026 05:00 PM GMT-05:00"],
    ]);

    /// <summary>A QuickBooks sales report grouped by customer: the customer is named only in the group heading.</summary>
    private static (string, object[][]) SalesByCustomer() => ("Sales by Customer Detail",
    [
        ["Craft Co"], ["Sales by Customer Detail"], [],
        ["", "Date", "Transaction Type", "Num", "Memo/Description", "Qty", "Sales Price", "Amount"],
        ["Jane Doe"],
        ["", new DateTime(2026, 1, 12), "Invoice", "1003", "Widget", 1, 50, 50],
        ["Total for Jane Doe", "", "", "", "", 1, "", 50],
    ]);

    [AvaloniaFact]
    public void QuickBooks_customer_list_and_sales_detail_import_into_customers_and_revenue()
    {
        var data = NewCompany();
        // The fourth sheet, Notes, has no header a target can use, so it is expected among the
        // unsupported sheets rather than mapped.
        Dialog.Open([Workbook(CustomerList(), SalesDetail(), SalesByCustomer(), ("Notes", [["Remember to call the bank"], ["and the landlord"]]))]);
        var window = new Window { Content = new ImportMappingDialog { DataContext = Dialog } };
        window.Show();

        // Four sheets: three are placed by direct header mapping and none is sent to the AI tier,
        // while Notes is counted but not mapped.
        Assert.Equal((4, 3, 0), (Dialog.SheetCount, Dialog.DirectMappingCount, Dialog.AiProcessingCount));
        Assert.Equal(["Customers", "Revenue", "Revenue"], Dialog.Sheets.Select(s => s.TargetName));
        // Five data rows: two customers, two sales detail lines and one by-customer line. Titles,
        // group headings, subtotals, the TOTAL row and the footer timestamp are not counted.
        Assert.Equal(5, Dialog.TotalRows);
        Assert.True(Dialog.Sheets.All(s => s.IsHighConfidence));
        // Sheets[1] is the sales detail sheet; Transaction Type has no revenue field and stays
        // unmapped.
        Assert.Contains(Dialog.Sheets[1].ColumnMappings, m => m.SourceColumn == "Sales Price" && m.TargetField == "UnitPrice");
        Assert.Contains("Transaction Type", Dialog.Sheets[1].UnmappedColumns);
        Assert.Equal("Notes", Assert.Single(Dialog.UnsupportedSheets).SheetName);

        Dialog.PrimaryCommand.Execute(null);
        // Carl New appears only as the customer on a sales line, so the import creates him after
        // the two listed customers.
        Assert.Equal(["Jane Doe", "Bob Ray", "Carl New"], data.Customers.Select(c => c.Name));
        Assert.Equal(("jane@doe.example", "555-0101", "1 Main St"), (data.Customers[0].Email, data.Customers[0].Phone, data.Customers[0].Address));
        Assert.Equal([100m, 50m, 50m], data.Revenues.Select(r => r.Total));
        // Revenues[2] comes from the by-customer report, whose rows have no customer column, so
        // the customer Id can only come from the Jane Doe group heading.
        Assert.Equal(data.Customers[0].Id, data.Revenues[2].CustomerId);
        // Qty 2 on the first sales line becomes the quantity of its first line item, and the date
        // cell keeps its DateTime.
        Assert.Equal((new DateTime(2026, 1, 5), data.Customers[0].Id, 2m), (data.Revenues[0].Date, data.Revenues[0].CustomerId, data.Revenues[0].LineItems[0].Quantity));
        Assert.False(Dialog.ShowActions);

        // A single undo removes both the customers and the revenues, so the whole import is one
        // undoable step; redo brings all three customers back.
        App.UndoRedoManager.Undo();
        Assert.Empty(data.Customers);
        Assert.Empty(data.Revenues);
        App.UndoRedoManager.Redo();
        Assert.Equal(3, data.Customers.Count);
    }

    [AvaloniaFact]
    public void Revenue_sheet_keeps_its_product_column()
    {
        var data = NewCompany();
        // The product exists before the import so the Product column can resolve Mug to PRD-001.
        data.Products.Add(new Core.Models.Inventory.Product { Id = "PRD-001", Name = "Mug" });
        Dialog.Open([Workbook(("Sales", [["Date", "Customer", "Product", "Qty", "Amount"], [new DateTime(2026, 2, 3), "Jane Doe", "Mug", 3, 30]]))]);
        Dialog.PrimaryCommand.Execute(null);
        var line = Assert.Single(Assert.Single(data.Revenues).LineItems);
        // The sheet has no price column, so the unit price is derived: Amount 30 divided by Qty 3
        // gives 10.
        Assert.Equal(("PRD-001", "Mug", 10m), (line.ProductId, line.Description, line.UnitPrice));

        // A line break inside a quoted CSV cell stays in the cell.
        var csv = Path.Combine(TestApp.NewFolder(), "sales.csv");
        // The quoted memo holds a newline, which must stay inside one field rather than start a
        // new record.
        File.WriteAllText(csv, "Date,Customer,Memo,Amount\n2026-02-04,Jane Doe,\"Two mugs\nand a jug\",40\n");
        Dialog.Open([csv]);
        Dialog.PrimaryCommand.Execute(null);
        // The index is Revenues[1] because the revenue imported from the workbook above is still
        // first.
        Assert.Equal(("Two mugs\nand a jug", 40m), (data.Revenues[1].Description, data.Revenues[1].Total));
    }

    [AvaloniaFact]
    public void Existing_records_are_replaced_or_kept_as_the_overwrite_option_says()
    {
        var data = NewCompany();
        // Jane already exists with an old e-mail and Id CUS-001, so the import must match her by
        // name.
        data.Customers.Add(new Customer { Id = "CUS-001", Name = "Jane Doe", Email = "old@doe.example" });
        var file = Workbook(CustomerList("new@doe.example"));

        Dialog.Open([file]);
        // The option is set after Open and before importing: Jane keeps the old e-mail and only
        // Bob is added, giving two customers.
        Dialog.DontOverwriteExisting = true;
        Dialog.PrimaryCommand.Execute(null);
        Assert.Equal(("old@doe.example", 2), (data.Customers[0].Email, data.Customers.Count));

        // Reopened without setting the option, the same file replaces Jane's e-mail in place; the
        // Id stays CUS-001 and no duplicate is added.
        Dialog.Open([file]);
        Dialog.PrimaryCommand.Execute(null);
        Assert.Equal(("CUS-001", "new@doe.example", 2), (data.Customers[0].Id, data.Customers[0].Email, data.Customers.Count));
    }

    [AvaloniaFact]
    public async Task A_sheet_direct_mapping_cannot_place_goes_through_the_AI_tier()
    {
        var data = NewCompany();
        // The first sheet's headers match no known field, while the Expenses sheet maps directly,
        // so each tier gets one sheet.
        var file = Workbook(("Customer contacts", [["Who", "Reach at", "Call"], ["Ann Lee", "ann@lee.example", "(555) 010-0303"], ["Tom Fox", "tom@fox.example", "555 010 0404"]]),
            ("Expenses", [["Date", "Vendor", "Amount"], [new DateTime(2026, 2, 1), "Paper Co", 20]]));
        // Clearing the variable leaves no AI service configured for the first ImportAsync.
        Environment.SetEnvironmentVariable("ZENTAVIA_IMPORT_AI_URL", null);
        Dialog.Open([file]);
        // Only one sheet is in the AI tier, so Single finds it; its analysis already guesses
        // Customers at Medium confidence before any service is called.
        var ai = Dialog.Sheets.Single(s => s.IsLlmTier);
        Assert.Equal(("Customers", "Medium"), (ai.TargetName, ai.Analysis.Confidence));
        Assert.True(Dialog.ShowAiBadge);

        // With no AI service the sheet is reported as not imported; the others still are.
        await Dialog.ImportAsync();
        // The AI sheet fails on its own and is named in the footer, while the expense sheet is
        // imported anyway.
        Assert.Contains("Not imported: Customer contacts", Dialog.FooterMessage);
        Assert.Equal("Paper Co", Assert.Single(data.Expenses).Payee);
        Assert.Empty(data.Customers);

        using var server = TestApp.StartStandIn("import-ai/ai_server.py", Path.Combine(TestApp.NewFolder(), "log.json"), "ZENTAVIA_IMPORT_AI_URL");
        try
        {
            Dialog.Open([file]);
            // The expense sheet is left out so Paper Co is not imported a second time, which the
            // Single check on expenses relies on.
            Dialog.Sheets.Single(s => !s.IsLlmTier).IsIncluded = false;
            await Dialog.ImportAsync();
            // Each phone number keeps the text written in its row, despite their differing
            // formats.
            Assert.Equal([("Ann Lee", "ann@lee.example", "(555) 010-0303"), ("Tom Fox", "tom@fox.example", "555 010 0404")],
                data.Customers.Select(c => (c.Name, c.Email, c.Phone)));
            Assert.Single(data.Expenses);
        }
        finally
        {
            // The kill and the cleared variable run even when an assertion fails, so later tests
            // do not find the variable pointing at this server.
            server.Kill();
            Environment.SetEnvironmentVariable("ZENTAVIA_IMPORT_AI_URL", null);
        }
    }

    [AvaloniaFact]
    public void QuickBooks_modal_takes_spreadsheets_from_folders_and_zips_once_each()
    {
        var folder = TestApp.NewFolder();
        // One workbook is reused: it is copied into the folder and packed into the zip as
        // Vendors.xlsx, and the zip also carries a text file.
        var xlsx = Workbook(CustomerList());
        File.Copy(xlsx, Path.Combine(folder, "customers.xlsx"));
        File.WriteAllText(Path.Combine(folder, "sales.csv"), "Date,Customer,Amount\n2026-01-05,Jane Doe,100\n");
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not an export");
        var zip = Path.Combine(TestApp.NewFolder(), "QuickBooks export.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(xlsx, "Vendors.xlsx");
            archive.CreateEntryFromFile(Path.Combine(folder, "readme.txt"), "readme.txt");
        }

        // IsAccepted rejects null and a .txt path but accepts a zip.
        Assert.False(QuickBooksImportModalViewModel.IsAccepted(null));
        Assert.False(QuickBooksImportModalViewModel.IsAccepted(Path.Combine(folder, "readme.txt")));
        Assert.True(QuickBooksImportModalViewModel.IsAccepted(zip));

        var modal = App.QuickBooksImportModalViewModel;
        modal.Open();
        // Adding the folder picks up its spreadsheet and CSV but not readme.txt, and adding
        // sales.csv again on its own gives no second entry.
        modal.AddFile(folder);
        modal.AddFile(Path.Combine(folder, "sales.csv"));
        modal.AddFile(zip);
        Assert.Equal(["customers.xlsx", "sales.csv", "Vendors.xlsx"], modal.Files.Select(f => f.FileName));
        // A file taken from a zip names the archive in its summary.
        Assert.Equal("From QuickBooks export.zip", modal.Files[2].Summary);
        Assert.Equal("3 files ready", modal.FilesSummary);

        // A company is opened only here, before Continue hands the files to the mapping dialog.
        NewCompany();
        modal.ContinueCommand.Execute(null);
        Assert.True(Dialog.IsOpen);
        // Vendors.xlsx holds the same customer list, so it maps to Customers as well.
        Assert.Equal(["Customers", "Revenue", "Customers"], Dialog.Sheets.Select(s => s.TargetName));
    }

    [AvaloniaFact]
    public void Expenses_import_asks_before_choosing_a_file()
    {
        NewCompany();
        // Closing the dialog first makes the IsOpen check below depend on this test alone.
        Dialog.CloseCommand.Execute(null);
        var page = new ExpensesPageViewModel();
        // The command is started but not awaited: it waits on the prompt modal, which must already
        // be open.
        var run = page.ImportExpensesCommand.ExecuteAsync(null);
        Assert.True(App.ImportFilePromptModalViewModel.IsOpen);
        Assert.Equal("Don't overwrite existing records", App.ImportFilePromptModalViewModel.OptionText);
        App.ImportFilePromptModalViewModel.CancelCommand.Execute(null);
        // Cancelling the prompt ends the command at once without opening the mapping dialog.
        Assert.True(run.IsCompleted);
        Assert.False(Dialog.IsOpen);
        page.Cleanup();
    }
}
