/*
 * Headless UI tests drive the rental forms through the shared App view models as a user would,
 * then check the saved data, undo, the inventory rows and the availability calendar. CompanyWith
 * starts each test with a company in a new folder, one customer and the given items. Rent then
 * books the first item for a quantity over a window counted in days from today. One modal view
 * model serves every call, so each helper opens its modal again before filling it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Rentals;
using ZentaVia.Modals;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class RentalsTests
{
    private static RentalRecordsModalsViewModel Modals => App.RentalRecordsModalsViewModel;

    private static DateTime Today => DateTime.Today;

    /// <summary>A new company with a customer and these items (name, fleet), added through the item form at 40 a day, 200 a week.</summary>
    private static void CompanyWith(params (string Name, int Fleet)[] items)
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Rent.zentavia"), "Rent");
        App.CompanyManager.CompanyData!.Customers.Add(new Customer { Id = "CUS-001", Name = "Alice Brown" });
        foreach (var (name, fleet) in items)
        {
            Modals.OpenAddItemModal();
            (Modals.ItemName, Modals.ItemQuantity, Modals.DailyRate, Modals.WeeklyRate) = (name, fleet.ToString(), "40", "200");
            Modals.SaveItemCommand.Execute(null);
        }
    }

    /// <summary>Fills the rental form for the first item and saves it; true when it was saved.</summary>
    private static bool Rent(int quantity, int startInDays, int days)
    {
        // Passing the id opens the form with that item on the first line. Without it the line
        // starts empty, as the second test shows.
        Modals.OpenNewRecordModal("RNT-001");
        Modals.SelectedCustomer = Modals.Customers[0];
        (Modals.StartDate, Modals.DueDate) = (Today.AddDays(startInDays), Today.AddDays(startInDays + days));
        Modals.LineItems[0].Quantity = quantity.ToString();
        Modals.SaveRecordCommand.Execute(null);
        // A refused save leaves the modal open, so its closing is the success signal.
        return !Modals.IsRecordModalOpen;
    }

    private static string[] RowTexts(Window window)
    {
        // Layout runs first so the row texts exist. Empty texts are dropped, so each row reads as
        // its cells in column order.
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<ItemsControl>().Single(i => i.Classes.Contains("table-rows"))
            .GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text ?? "").Where(t => t != "").ToArray();
    }

    [AvaloniaFact]
    public async Task Items_are_added_edited_and_deleted_with_undo_and_shown_in_the_rows()
    {
        CompanyWith(("Pressure Washer", 3), ("Tile Saw", 2));
        var page = new RentalInventoryPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new RentalInventoryPage { DataContext = page } };
        window.Show();
        Assert.Equal(["Pressure Washer", "Available", "3 of 3", "$40.00", "$200.00", "—"], RowTexts(window).Take(6));

        page.EditItemCommand.Execute(page.Items[0]);
        Modals.ItemQuantity = "5";
        Modals.SaveItemCommand.Execute(null);
        Assert.Contains("5 of 5", RowTexts(window));
        App.UndoRedoManager.Undo();
        Assert.Equal(3, App.CompanyManager.CompanyData!.RentalItems[0].TotalQuantity);

        // Delete waits on the confirm modal, so the command is started before the confirm press
        // and awaited after it.
        var delete = page.DeleteItemCommand.ExecuteAsync(page.Items[1]);
        App.ConfirmModalViewModel.ConfirmCommand.Execute(null);
        await delete;
        Assert.Equal(["Pressure Washer"], page.Items.Select(i => i.Name));
        App.UndoRedoManager.Undo();
        Assert.Equal(["Pressure Washer", "Tile Saw"], page.Items.Select(i => i.Name));

        Modals.OpenAddItemModal();
        Modals.ItemQuantity = "0";
        Modals.ItemName = "Ladder";
        Modals.SaveItemCommand.Execute(null);
        Assert.Equal("Enter how many units the fleet holds.", Modals.ItemError);
        (Modals.ItemQuantity, Modals.DailyRate) = ("1", "");
        Modals.SaveItemCommand.Execute(null);
        Assert.Equal("Enter at least one rate.", Modals.ItemError);
    }

    [AvaloniaFact]
    public void Renting_more_than_is_free_on_a_day_is_refused_and_an_empty_line_asks_for_an_item()
    {
        CompanyWith(("Pressure Washer", 3));
        Assert.True(Rent(2, 0, 4));
        // The fleet is 3 with 2 out over days 0 to 4. This booking from day 2 would need 4 units
        // that day, so it is refused and the error names day 2 with 1 free. The next one starts on
        // day 4, the first rental's due day, when all 3 are free, so it saves.
        Assert.False(Rent(2, 2, 5));
        Assert.Equal($"Only 1 of 3 free on {Services.DateFormatService.Format(Today.AddDays(2))}.", Modals.LineItems[0].ItemErrorMessage);
        Assert.True(Rent(2, 4, 5));

        Modals.OpenNewRecordModal();
        Modals.SelectedCustomer = Modals.Customers[0];
        Modals.SaveRecordCommand.Execute(null);
        Assert.True(Modals.LineItems[0].HasItemError);
        Modals.AddLineItemCommand.Execute(null);
        Modals.RemoveRentalItemCommand.Execute(Modals.LineItems[0]);
        Assert.Single(Modals.LineItems);
        Assert.Equal(2, App.CompanyManager.CompanyData!.RentalRecords.Count);
    }

    [AvaloniaFact]
    public void Availability_counts_two_overlapping_rentals_on_the_calendar()
    {
        CompanyWith(("Pressure Washer", 3));
        Assert.True(Rent(2, 0, 4));
        Assert.True(Rent(1, 2, 3));
        var availability = App.RentalAvailabilityViewModel;
        var modal = new RentalAvailabilityModal { DataContext = availability };
        new Window { Width = 1400, Height = 900, Content = modal }.Show();
        availability.Open("RNT-001");
        // Today only the first rental is out, so 1 of 3 is free and 2 units are on rent, while
        // both records count as active.
        Assert.Equal((1, 2), (availability.FreeNowCount, availability.OnRentCount));
        Assert.Equal(2, availability.ActiveRentals.Count);

        availability.QuantityText = "2";
        Assert.Equal(Services.DateFormatService.Format(Today.AddDays(4)), availability.NextAvailableText);
        var days = availability.CalendarDays.SkipWhile(d => !d.IsToday).Take(5).Select(d => (d.Free, d.Tone));
        // Asking for 2: days 0 and 1 have 3 − 2 = 1 free (Warning, short of the request), and days
        // 2 and 3 have 3 − 2 − 1 = 0 (Error). Day 4 has 3 − 1 = 2 (Success) because the first
        // rental is due then, which also makes it the next available date.
        Assert.Equal([(1, "Warning"), (1, "Warning"), (0, "Error"), (0, "Error"), (2, "Success")], days);

        availability.QuantityText = "4";
        Assert.True(availability.IsQuantityOverFleet);
        Assert.False(availability.HasAvailability);
    }

    [AvaloniaFact]
    public void Return_charges_the_days_held_at_the_weekly_and_daily_rates_and_is_undone()
    {
        CompanyWith(("Pressure Washer", 3));
        Assert.True(Rent(2, -10, 5));
        var record = App.CompanyManager.CompanyData!.RentalRecords[0];
        Assert.Equal("Overdue", record.StatusOn(Today));
        Modals.OpenReturnModal(record.Id);
        // Held from ten days ago to today is 10 days. One week at 200 plus 3 days at 40 gives 320
        // per unit, and 2 units make 640.
        Assert.Equal("10 days held: $640.00", Modals.ReturnChargeText);
        Modals.ConfirmReturnCommand.Execute(null);
        Assert.Equal((Today, 640m, "Returned"), (record.ReturnDate, record.Charge, record.StatusOn(Today)));
        Assert.Equal(3, RentalAvailability.Free(App.CompanyManager.CompanyData.RentalItems[0], [record], Today, Today));

        App.UndoRedoManager.Undo();
        Assert.Null(record.ReturnDate);
        // Undoing the return puts the overdue rental back on hire, so 2 units are out again and 1
        // is free.
        Assert.Equal(1, RentalAvailability.Free(App.CompanyManager.CompanyData.RentalItems[0], [record], Today, Today));
    }
}
