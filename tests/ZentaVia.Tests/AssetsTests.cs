/*
 * Drives the fixed-asset features under Avalonia's headless xUnit runner: the asset form held by
 * App, the assets page, the depreciation sums in AssetDepreciation, selling and reversing a sale,
 * deleting with undo, and making an asset from an expense. Five of the seven tests first build a
 * fresh company through Company and then create the page or open the form. They act by setting
 * view model fields or running commands, then read the page rows or the company data to see the
 * effect. The schedule tests call AssetDepreciation directly on FixedAsset values and need no
 * company.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models.Assets;
using ZentaVia.Core.Models.Transactions;
using ZentaVia.Core.Services;
using ZentaVia.Modals;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

public class AssetsTests
{
    /// <summary>
    /// The tests open this form, set its fields and run its commands, then check the page or the
    /// company data for the result.
    /// </summary>
    private static AssetModalsViewModel Form => App.AssetModalsViewModel;

    /// <summary>
    /// Creates Assets.zentavia in a new test folder and sets the country on the loaded settings;
    /// tests call it before building the page or opening the form.
    /// </summary>
    private static void Company(string country)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Assets.zentavia"), "Assets");
        // The ! relies on CreateCompany leaving CompanyData loaded; the country is written
        // straight into the settings after creation.
        App.CompanyManager.CompanyData!.Settings.Company.Country = country;
    }

    /// <summary>
    /// Sample van used by the schedule, sale and delete tests: 12,000 cost less a 2,000 end value
    /// over 5 years is 2,000 a year from 10 April 2023.
    /// </summary>
    private static FixedAsset StraightLine() => new()
    {
        Id = "AST-001", Name = "Van", Type = AssetType.Vehicle, PurchaseDate = new DateTime(2023, 4, 10), Cost = 12000,
        Currency = "USD", Method = DepreciationMethod.StraightLine, UsefulLifeYears = 5, EndValue = 2000
    };

    [AvaloniaFact]
    public void Added_asset_shows_in_the_register_with_its_totals()
    {
        Company("Ireland");
        // Built before the save, so the final checks show the page picks up an asset added after
        // it was created.
        var page = new AssetsPageViewModel();
        // The form view is hosted in a shown window so its controls are realized and bound,
        // letting the test type into real TextBoxes.
        var window = new Window { Width = 1200, Height = 900, Content = new AssetModals { DataContext = Form } };
        window.Show();
        Form.OpenAddModal();
        // Layout runs after the modal opens so its controls exist and report visibility before
        // they are searched.
        window.UpdateLayout();
        // Only visible boxes are kept; the first is taken as the name and the second as the cost,
        // and the ModalName check confirms the first one's binding.
        var boxes = window.GetVisualDescendants().OfType<TextBox>().Where(b => b.IsEffectivelyVisible).ToList();
        boxes[0].Text = "Desk";
        boxes[1].Text = "1200";
        // 1,200 over 4 years with no end value gives 1,200 / 4 = 300, expected both on the view
        // model and as visible text.
        Form.ModalUsefulLife = 4;
        Assert.Equal("Desk", Form.ModalName);
        Assert.Equal("$300.00 a year", Form.YearlyFigureText);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "$300.00 a year" && t.IsEffectivelyVisible);
        // Runs the command bound to the visible Add Asset button rather than the view model's, so
        // the button's binding is covered; Single fails if two such buttons are visible.
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Add Asset" && b.IsEffectivelyVisible).Command!.Execute(null);

        Assert.False(Form.IsFormOpen);
        // The first asset of a new company is expected to get the id AST-001.
        Assert.Equal(("Desk", "AST-001"), (page.Assets.Single().Name, page.Assets.Single().Id));
        Assert.Equal((1, "$1,200.00"), (page.AssetsInUse, page.TotalCost));
    }

    [AvaloniaFact]
    public void Form_refuses_each_broken_rule_first_to_last()
    {
        Company("Ireland");
        Form.OpenAddModal();
        // Each call saves, then expects this message and the form still open; every fix that
        // follows exposes the next rule in order.
        void Expect(string message)
        {
            Form.SaveFormCommand.Execute(null);
            Assert.Equal(message, Form.ModalError);
            Assert.True(Form.IsFormOpen);
        }

        Expect("Give the asset a name.");
        Form.ModalName = "Press";
        // Cleared so the date is the first rule broken once the name is filled.
        Form.ModalPurchaseDate = null;
        Expect("Enter the date it was bought.");
        Form.ModalPurchaseDate = new DateTimeOffset(2024, 3, 1, 0, 0, 0, TimeSpan.Zero);
        Form.ModalCost = 0;
        Expect("Enter what it cost.");
        Form.ModalCost = 5000;
        Expect("Enter how many years it will be used for.");
        // The method is chosen by its display text; after switching to declining balance the years
        // rule no longer blocks the save, so the life is only required by the other method.
        Form.ModalMethod = "Declining balance";
        Form.ModalRate = 120;
        Expect("Enter a yearly rate above 0 and up to 100 percent.");
        Form.ModalRate = 20;
        // An end value equal to the cost is refused: it has to be strictly below it.
        Form.ModalEndValue = 5000;
        Expect("The value at the end has to be less than what it cost.");
        Form.ModalEndValue = 1000;
        Assert.True(Form.ShowPriorDepreciation);
        // The most it can lose is 5,000 - 1,000 = 4,000, so 4,001 is refused and exactly 4,000 is
        // then accepted.
        Form.ModalPriorDepreciation = 4001;
        Expect("The depreciation already claimed can't be more than it can lose in value.");
        Form.ModalPriorDepreciation = 4000;
        Form.SaveFormCommand.Execute(null);
        Assert.False(Form.IsFormOpen);
        // Saving keeps the prior amount and starts tracking in the current year.
        Assert.Equal((4000m, DateTime.Today.Year), (App.CompanyManager.CompanyData!.Assets[0].PriorDepreciation, App.CompanyManager.CompanyData.Assets[0].TrackedFrom!.Value.Year));
    }

    [AvaloniaFact]
    public void Schedules_follow_each_method()
    {
        // Straight line: (12,000 - 2,000) / 5 = 2,000 a year, a twelfth a month; April-December 2023 is 9 months = 1,500.
        var straight = StraightLine();
        // 2024 to 2027 take 2,000 each, so after 2027 the value is 12,000 - 1,500 - 8,000 = 2,500;
        // 2028 takes only the 500 left above the end value.
        Assert.Equal([(2023, 1500m, 10500m), (2024, 2000m, 8500m), (2027, 2000m, 2500m), (2028, 500m, 2000m)],
            AssetDepreciation.Schedule(straight).Where(y => y.Year is 2023 or 2024 or 2027 or 2028).Select(y => (y.Year, y.Amount, y.BookValueAfter)));
        // The first year is given as the full yearly amount, not the 1,500 of the part year 2023.
        Assert.Equal(2000m, AssetDepreciation.FirstYear(straight));
        // To 30 June 2025: 12,000 - 1,500 - 2,000 - 6 months at 166.67 (1,000) = 7,500.
        Assert.Equal(7500m, AssetDepreciation.BookValueAsOf(straight, new DateTime(2025, 6, 30)));

        // Declining balance 20% of 10,000 bought 1 July 2024: 2024 is half a year = 1,000; 2025 is 20% of 9,000 = 1,800.
        var declining = new FixedAsset { Type = AssetType.Other, Cost = 10000, PurchaseDate = new DateTime(2024, 7, 1), Method = DepreciationMethod.DecliningBalance, RatePercent = 20 };
        Assert.Equal([(2024, 1000m, 9000m), (2025, 1800m, 7200m), (2026, 1440m, 5760m)],
            AssetDepreciation.Schedule(declining).Take(3).Select(y => (y.Year, y.Amount, y.BookValueAfter)));

        // CRA class 8 (20%) bought March 2017 with the half-year rule: 2017 claims 10% = 1,000, then 20% of what is left.
        var cca = CanadianAssetRates.Choice("8", new DateTime(2017, 3, 1))!;
        // Class 8 on that date gives a 20% rate and half of it in the first year.
        Assert.Equal((20m, 0.5m), (cca.RatePercent, cca.FirstYearFactor));
        var van = new FixedAsset
        {
            Type = AssetType.Vehicle, Cost = 10000, PurchaseDate = new DateTime(2017, 3, 1), Method = DepreciationMethod.DecliningBalance,
            RatePercent = cca.RatePercent, FirstYearFactor = cca.FirstYearFactor, CcaClass = "8"
        };
        Assert.True(van.FollowsCca);
        // The same figures as the July purchase above, though bought in March: the 0.5 first-year
        // factor sets the half year, not the months owned.
        Assert.Equal([(2017, 1000m, 9000m), (2018, 1800m, 7200m), (2019, 1440m, 5760m)],
            AssetDepreciation.Schedule(van).Take(3).Select(y => (y.Year, y.Amount, y.BookValueAfter)));
        // 9,000 is the value after 2017 alone, so none of 2018's 1,800 is taken off by 30 June,
        // unlike the monthly straight-line case.
        Assert.Equal(9000m, AssetDepreciation.BookValueAsOf(van, new DateTime(2018, 6, 30)));

        // Land never depreciates.
        Assert.Empty(AssetDepreciation.Schedule(new FixedAsset { Type = AssetType.Land, Cost = 50000, PurchaseDate = new DateTime(2020, 1, 1) }));
    }

    [AvaloniaFact]
    public void Prior_depreciation_comes_off_the_cost_before_tracking_starts()
    {
        // 10,000 over 10 years bought 2020, books from 2023 with 2,500 already claimed: 1,000 a year for 7 years, then 500.
        var asset = new FixedAsset
        {
            Type = AssetType.Other, Cost = 10000, PurchaseDate = new DateTime(2020, 1, 1), Method = DepreciationMethod.StraightLine, UsefulLifeYears = 10,
            PriorDepreciation = 2500, TrackedFrom = new DateTime(2023, 1, 1)
        };
        // 10,000 / 10 = 1,000 a year on the 7,500 left after the prior 2,500: seven full years
        // 2023 to 2029, then 500 in 2030.
        var schedule = AssetDepreciation.Schedule(asset).ToList();
        Assert.Equal((2023, 1000m, 6500m), (schedule[0].Year, schedule[0].Amount, schedule[0].BookValueAfter));
        Assert.Equal((2030, 500m, 0m), (schedule[^1].Year, schedule[^1].Amount, schedule[^1].BookValueAfter));
        // Before tracking starts, the book value already has the prior depreciation taken off.
        Assert.Equal(7500m, AssetDepreciation.BookValueAsOf(asset, new DateTime(2022, 12, 31)));
        // A period before TrackedFrom gives no depreciation, as it is covered by the prior amount.
        Assert.Equal(0m, AssetDepreciation.Between(asset, new DateTime(2022, 1, 1), new DateTime(2022, 12, 31)));
    }

    [AvaloniaFact]
    public void Sale_gives_gain_or_loss_at_the_book_value_and_refuses_bad_input()
    {
        Company("Ireland");
        App.CompanyManager.CompanyData!.Assets.Add(StraightLine());
        var page = new AssetsPageViewModel();
        // Opens the sale form for the first row; the form's figures then work on that asset.
        page.OpenDisposeModalCommand.Execute(page.Assets[0]);

        // 2023: 1,500; 2024: 2,000; January-May 2025: 5 x 166.67 = 833.33; so 12,000 - 4,333.33 = 7,666.67.
        Form.DisposeDate = new DateTimeOffset(2025, 6, 15, 0, 0, 0, TimeSpan.Zero);
        Form.DisposeSalePrice = 8000;
        // 8,000 - 7,666.67 = 333.33, shown as a gain.
        Assert.Equal(("$7,666.67", "Gain of $333.33", true), (Form.DisposeBookValueText, Form.DisposeResultText, Form.IsDisposeGain));
        Form.DisposeSalePrice = 7000;
        // 7,000 - 7,666.67 = -666.67, shown as a loss.
        Assert.Equal("Loss of $666.67", Form.DisposeResultText);

        void Refused(string message)
        {
            Form.SaveDisposeCommand.Execute(null);
            Assert.Equal(message, Form.DisposeError);
            Assert.True(Form.IsDisposeOpen);
        }
        Form.DisposeSalePrice = -1;
        Refused("The sale price can't be negative.");
        // The price stays at -1 here, yet the date message is expected, so date rules are checked
        // before the price; 9 April is one day before the purchase.
        Form.DisposeDate = new DateTimeOffset(2023, 4, 9, 0, 0, 0, TimeSpan.Zero);
        Refused("It can't leave the business before the date it was bought.");
        // A missing date likewise wins over the negative price.
        Form.DisposeDate = null;
        Refused("Enter the date it left the business.");

        Form.DisposeDate = new DateTimeOffset(2025, 6, 15, 0, 0, 0, TimeSpan.Zero);
        Form.DisposeSalePrice = 8000;
        // With valid input the save records the sale on the row: status Sold and the price.
        Form.SaveDisposeCommand.Execute(null);
        Assert.Equal(("Sold", 8000m), (page.Assets[0].Status, page.Assets[0].SoldFor));
        // Reversing the sale puts the asset back in use.
        page.ReverseDisposalCommand.Execute(page.Assets[0]);
        Assert.Equal("In use", page.Assets[0].Status);
    }

    [AvaloniaFact]
    public async Task Deleted_asset_comes_back_with_undo()
    {
        Company("Ireland");
        App.CompanyManager.CompanyData!.Assets.Add(StraightLine());
        var page = new AssetsPageViewModel();
        page.OpenDeleteConfirmCommand.Execute(page.Assets[0]);
        // The delete goes through the shared confirm modal's command.
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        // Yields so the work started by the confirm command can finish before the checks.
        await Task.Yield();
        Assert.Empty(page.Assets);
        Assert.Empty(App.CompanyManager.CompanyData.Assets);

        // Undo restores the asset to both the company data and the page.
        App.UndoRedoManager.Undo();
        Assert.Equal("Van", page.Assets.Single().Name);
    }

    [AvaloniaFact]
    public void Asset_made_from_an_expense_keeps_its_link()
    {
        Company("Canada");
        App.CompanyManager.CompanyData!.Expenses.Add(new Expense
        {
            Id = "EXP-007", Date = new DateTime(2026, 2, 3), Description = "Laptop", Amount = 1000, Tax = 130, OriginalCurrency = "CAD"
        });
        // The form is filled from the expense's description and amount; its 130 tax is not added
        // to the cost.
        Form.OpenForExpense("EXP-007");
        Assert.Equal(("Laptop", 1000m), (Form.ModalName, Form.ModalCost));
        Assert.Contains("EXP-007", Form.SourceExpenseText);
        Form.SaveFormCommand.Execute(null);
        var asset = App.CompanyManager.CompanyData.Assets.Single();
        // The asset keeps the expense id and takes its currency from the expense's
        // OriginalCurrency.
        Assert.Equal(("EXP-007", "CAD"), (asset.ExpenseId, asset.Currency));

        // Opening the form again for the same expense edits the linked asset instead of adding a
        // second one.
        Form.OpenForExpense("EXP-007");
        Assert.True(Form.IsEditMode);
        Assert.Single(App.CompanyManager.CompanyData.Assets);
    }
}
