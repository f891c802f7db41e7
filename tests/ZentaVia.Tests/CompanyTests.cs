/*
 * Tests the company settings form held by App: saving to the company file with undo and redo, the
 * order of required-field and format messages, converting the opening balance when the currency
 * changes, and reporting and retrying a failed save. The currency test starts a separate
 * exchange-rate process from a rates file and points the program at it. NewCompany leaves each
 * test with a fresh company, the form open and Ireland chosen, so the form starts out valid.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Xunit;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

public class CompanyTests
{
    private static EditCompanyModalViewModel Form => App.EditCompanyModalViewModel;

    private static string NewCompany(string name = "Acme Supplies")
    {
        var path = Path.Combine(TestApp.NewFolder(), name + ".zentavia");
        App.CompanyManager.CreateCompany(path, name);
        // The form is opened after the company exists so it loads that company's settings.
        Form.OpenModal();
        Form.Country = "Ireland";
        return path;
    }

    [AvaloniaFact]
    public async Task Edit_is_saved_to_the_file_and_undone_and_redone()
    {
        var path = NewCompany();
        Form.CompanyName = "Acme Tools";
        Form.Country = "Canada";
        Form.Region = "Ontario";
        Form.City = "Ottawa";
        Form.PhoneNumber = "(613) 555-0199";
        // Turns on editing of the opening balance; the text is only taken while editing is on.
        Form.EditOpeningBalanceCommand.Execute(null);
        Form.OpeningBalanceText = "-250.50";
        await Form.SaveCommand.ExecuteAsync(null);
        Assert.False(Form.IsOpen);

        // Closing and reopening proves the edits reached the file, not just memory.
        App.CompanyManager.CloseCompany();
        App.CompanyManager.OpenCompany(path);
        var settings = App.CompanyManager.CompanyData!.Settings;
        Assert.Equal(("Acme Tools", "Ontario", "(613) 555-0199", -250.50m),
            (settings.Company.Name, settings.Company.Region, settings.Company.Phone, settings.OpeningBankBalance));

        Form.OpenModal();
        Form.CompanyName = "Acme Hardware";
        await Form.SaveCommand.ExecuteAsync(null);
        // Undo rewrites the file with the earlier name; redo puts the new name back in memory and
        // on disk.
        App.UndoRedoManager.Undo();
        Assert.Contains("Acme Tools", File.ReadAllText(path));
        App.UndoRedoManager.Redo();
        Assert.Equal("Acme Hardware", App.CompanyManager.CompanyData!.Settings.Company.Name);
        Assert.Contains("Acme Hardware", File.ReadAllText(path));
    }

    [AvaloniaFact]
    public void Form_refuses_missing_required_fields_and_bad_values()
    {
        NewCompany();
        Assert.True(Form.CanSave);

        // Each message names the first field still missing, in the order name, currency, country,
        // state.
        Form.CompanyName = " ";
        Assert.Equal("Enter the company name.", Form.InfoMessage);
        Form.CompanyName = "Acme";
        Form.SelectedCurrency = null;
        Assert.Equal("Choose the default currency.", Form.InfoMessage);
        Form.SelectedCurrency = "EUR";
        Form.Country = null;
        Assert.Equal("Choose the country.", Form.InfoMessage);
        Form.Country = "United States";
        // The United States asks for a state, and saving stays off until one is chosen.
        Assert.Equal("Choose the state.", Form.InfoMessage);
        Assert.False(Form.CanSave);
        Form.Region = "Texas";
        Assert.True(Form.CanSave);

        // A letter is refused, so is too few digits in 12345, while spaces between digits are
        // accepted.
        Form.PhoneNumber = "555-12a4567";
        Assert.NotNull(Form.PhoneError);
        Form.PhoneNumber = "12345";
        Assert.NotNull(Form.PhoneError);
        Form.PhoneNumber = "555 123 4567";
        Assert.Null(Form.PhoneError);

        Form.EditOpeningBalanceCommand.Execute(null);
        // A comma decimal is refused and blocks saving.
        Form.OpeningBalanceText = "12,50";
        Assert.NotNull(Form.OpeningBalanceError);
        Assert.False(Form.CanSave);
        // Running the command again turns balance editing off, which drops the bad text and allows
        // saving.
        Form.EditOpeningBalanceCommand.Execute(null);
        Assert.True(Form.CanSave);
    }

    [AvaloniaFact]
    public async Task Currency_change_converts_at_the_services_rate_and_fails_without_one()
    {
        var rates = Path.Combine(TestApp.NewFolder(), "rates.csv");
        // Only yesterday's CAD rate is written, at 1.40.
        File.WriteAllText(rates, $"date,currency,units_per_usd\n{DateTime.Today.AddDays(-1):yyyy-MM-dd},CAD,1.40\n");
        var server = StartRatesServer(rates);
        try
        {
            NewCompany();
            Form.EditOpeningBalanceCommand.Execute(null);
            Form.OpeningBalanceText = "1000";
            await Form.SaveCommand.ExecuteAsync(null);

            Form.OpenModal();
            Form.SelectedCurrency = "CAD";
            await Form.SaveCommand.ExecuteAsync(null);
            Assert.True(Form.ShowCurrencyError);
            // Without a rate for today the save fails with this message and the currency stays
            // USD.
            Assert.Contains("No CAD exchange rate", Form.CurrencyErrorMessage);
            Assert.Equal("USD", App.CompanyManager.CompanyData!.Settings.Localization.Currency);

            // Adding today's rate lets the retry convert 1,000 × 1.25 = 1,250.
            File.AppendAllText(rates, $"{DateTime.Today:yyyy-MM-dd},CAD,1.25\n");
            await Form.RetryCurrencyCommand.ExecuteAsync(null);
            Assert.False(Form.ShowCurrencyError);
            var settings = App.CompanyManager.CompanyData!.Settings;
            Assert.Equal(("CAD", 1250m), (settings.Localization.Currency, settings.OpeningBankBalance));
            Assert.Equal(125m, Services.DisplayCurrency.FromNative(100m, "USD", "CAD", DateTime.Today));
            // Yesterday's date is expected to give no conversion, even though a rate for it is in
            // the file.
            Assert.Null(Services.DisplayCurrency.FromNative(100m, "USD", "CAD", DateTime.Today.AddDays(-1)));
        }
        finally
        {
            // Killed in finally so the process does not outlive a failing test.
            server.Kill();
        }
    }

    [AvaloniaFact]
    public void Failed_save_is_reported_and_retried()
    {
        var folder = Path.Combine(TestApp.NewFolder(), "gone");
        Directory.CreateDirectory(folder);
        App.CompanyManager.CreateCompany(Path.Combine(folder, "Acme.zentavia"), "Acme");
        // Deleting the folder after creation makes the next save fail.
        Directory.Delete(folder, true);

        // Marking the data modified starts a save, which fails at once and is reported with the
        // path.
        App.CompanyManager.CompanyData!.MarkAsModified();
        Assert.True(App.CompanyManager.HasSaveError);
        Assert.Contains("gone", App.CompanyManager.SaveErrorMessage);

        Directory.CreateDirectory(folder);
        App.CompanyManager.RetrySaveCommand.Execute(null);
        // The retry finishes through the UI dispatcher, so the queue is pumped until the error
        // clears.
        Assert.True(SpinUntil(() => !App.CompanyManager.HasSaveError));
        Assert.True(File.Exists(Path.Combine(folder, "Acme.zentavia")));
    }

    private static bool SpinUntil(Func<bool> condition)
    {
        // Runs queued UI jobs up to 100 times, stopping as soon as the condition holds; the last
        // check gives the result.
        for (var i = 0; i < 100 && !condition(); i++)
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return condition();
    }

    /// <summary>Starts the exchange-rate stand-in (stubs/exchange-rates) on a free port and points the program at it.</summary>
    private static Process StartRatesServer(string rates) => TestApp.StartStandIn("exchange-rates/rates_server.py", rates, "ZENTAVIA_EXCHANGE_RATES_URL");
}
