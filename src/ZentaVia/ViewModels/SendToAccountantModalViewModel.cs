/*
 * Builds a package of a chosen period's books for an accountant and either saves it through a file
 * picker or e-mails it. Open fills the year list and resets the messages. Period turns the chosen
 * year or custom dates into a date range, which ReceiptFiles, the receipts note and WritePackage
 * all read. Both commands check PackageError first, then go through Run, which shows a status
 * while working and turns a known failure into ErrorMessage. WritePackage writes the chosen parts
 * into one zip: a PDF per report type, a workbook of ledger postings, and the receipt files found
 * on disk.
 */
using System.IO.Compression;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Reports;
using ZentaVia.Core.Services;
using ZentaVia.Localization;
using ZentaVia.Services;

namespace ZentaVia.ViewModels;

/// <summary>
/// Send to Accountant: a tax year or a custom range, and a zip of the five reports (PDF), every transaction of the period
/// (Excel) and the receipt files, saved where the user picks or e-mailed to the accountant.
/// </summary>
public partial class SendToAccountantModalViewModel : ViewModelBase
{
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCustomRange))] private string? _selectedYearOption;
    [ObservableProperty] private DateTimeOffset? _startDate;
    [ObservableProperty] private DateTimeOffset? _endDate;
    [ObservableProperty] private bool _includeReports = true;
    [ObservableProperty] private bool _includeTransactions = true;
    [ObservableProperty] private bool _includeReceipts = true;
    [ObservableProperty] private string? _receiptsNote;
    [ObservableProperty] private string _accountantName = "";
    [ObservableProperty] private string _accountantEmail = "";
    [ObservableProperty] private string? _emailError;
    [ObservableProperty] private string _note = "";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private string? _statusMessage;

    public List<string> YearOptions { get; } = [];

    /// <summary>
    /// Compares with the translated label, the same text Open puts last in YearOptions.
    /// </summary>
    public bool IsCustomRange => SelectedYearOption == ReportsPageViewModel.CustomRange.Translate();

    /// <summary>
    /// A numeric option Y covers 1 January to 31 December of Y; the custom label or no choice uses
    /// the two pickers' dates, today where unset.
    /// </summary>
    public (DateTime From, DateTime To) Period => int.TryParse(SelectedYearOption, out var year)
        ? (new DateTime(year, 1, 1), new DateTime(year, 12, 31))
        : ((StartDate ?? DateTime.Today).Date, (EndDate ?? DateTime.Today).Date);

    public void Open()
    {
        YearOptions.Clear();
        // If this year is Y the list is Y, Y-1, Y-2, Y-3, then the custom-range label, so index 1
        // chosen below is last year.
        YearOptions.AddRange(Enumerable.Range(0, 4).Select(i => (DateTime.Today.Year - i).ToString()));
        YearOptions.Add(ReportsPageViewModel.CustomRange.Translate());
        OnPropertyChanged(nameof(YearOptions));
        (StartDate, EndDate) = (new DateTime(DateTime.Today.Year, 1, 1), DateTime.Today);
        SelectedYearOption = YearOptions[1];
        (ErrorMessage, SuccessMessage, StatusMessage, EmailError) = (null, null, null, null);
        IsOpen = true;
    }

    partial void OnSelectedYearOptionChanged(string? value) => UpdateReceiptsNote();

    partial void OnStartDateChanged(DateTimeOffset? value) => UpdateReceiptsNote();

    partial void OnEndDateChanged(DateTimeOffset? value) => UpdateReceiptsNote();

    private void UpdateReceiptsNote()
    {
        var (found, missing) = (0, 0);
        foreach (var file in ReceiptFiles())
            _ = File.Exists(file) ? found++ : missing++;
        // With 4 files found and 2 missing this reads "4 receipt files in this period. 2 missing
        // from disk are left out."; with none found the first sentence has no number.
        ReceiptsNote = (found == 0 ? "No receipt files in this period." : "{0} receipt files in this period.").TranslateFormat(found)
            + (missing > 0 ? " " + "{0} missing from disk are left out.".TranslateFormat(missing) : "");
    }

    /// <summary>The receipt files of the period's receipts and expenses (a relative path is under the company file's folder).</summary>
    private IEnumerable<string> ReceiptFiles()
    {
        if (App.CompanyManager.CompanyData is not { } data)
            return [];
        var (from, to) = Period;
        var folder = Path.GetDirectoryName(App.CompanyManager.FilePath) ?? "";
        // Both ends of the period are included and compared by date only; empty paths are dropped,
        // and Distinct lists a file shared by a receipt and an expense once.
        return data.Receipts.Where(r => r.Date.Date >= from && r.Date.Date <= to).Select(r => r.FilePath)
            .Concat(data.Expenses.Where(e => e.Date.Date >= from && e.Date.Date <= to && e.ReceiptPath != null).Select(e => e.ReceiptPath!))
            .Where(p => p.Length > 0).Select(p => Path.GetFullPath(p, folder)).Distinct();
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    /// <summary>Writes the package: the chosen parts, each named for what it holds.</summary>
    public void WritePackage(Stream stream)
    {
        var data = App.CompanyManager.CompanyData ?? throw new InvalidOperationException("No company is open.".Translate());
        var (from, to) = Period;
        // Checked here as well as in the commands, so a direct caller is also refused, with an
        // exception that Run turns into the error message.
        if (PackageError is { } error)
            throw new InvalidOperationException(error);
        // leaveOpen is true so the caller's stream stays usable; the archive is finished when it
        // is disposed at the end of this method, before EmailToAccountant reads the bytes.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
        if (IncludeReports)
            foreach (var type in Enum.GetValues<ReportType>())
            {
                // One PDF per ReportType value, named by the report's title, Letter size and
                // portrait.
                var report = ReportBuilder.Build(type, data, from, to);
                using var entry = zip.CreateEntry(report.Title + ".pdf").Open();
                ReportRenderer.WritePdf(report, ReportRenderer.PageSize(ReportPageSize.Letter, ReportOrientation.Portrait), true, entry);
            }
        if (IncludeTransactions)
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.AddWorksheet("Transactions".Translate());
            string[] headers = ["Date", "Reference", "Description", "Account", "Debit", "Credit"];
            for (var c = 0; c < headers.Length; c++)
                sheet.Cell(1, c + 1).Value = headers[c].Translate();
            var row = 2;
            // Postings up to the end date, then those before the start are dropped. A positive
            // amount goes in Debit, anything else in Credit as its absolute value: -120 puts 120
            // in Credit.
            foreach (var p in Ledger.Postings(data, to).Where(p => p.Date >= from))
            {
                sheet.Cell(row, 1).Value = p.Date;
                (sheet.Cell(row, 2).Value, sheet.Cell(row, 3).Value, sheet.Cell(row, 4).Value) = (p.Reference, p.Description, p.Account);
                // row moves to the next line only after the amount cell, the last one written for
                // this posting.
                sheet.Cell(row++, p.Amount > 0 ? 5 : 6).Value = Math.Abs(p.Amount);
            }
            sheet.Row(1).Style.Font.Bold = true;
            sheet.Columns().AdjustToContents();
            using var entry = zip.CreateEntry("Transactions.xlsx").Open();
            workbook.SaveAs(entry);
        }
        if (IncludeReceipts)
            foreach (var file in ReceiptFiles().Where(File.Exists))
                zip.CreateEntryFromFile(file, "Receipts/" + Path.GetFileName(file));
    }

    /// <summary>Why no package can be made of what is chosen, if so; the commands refuse with it before any file or e-mail.</summary>
    private string? PackageError => Period.From > Period.To ? "The range ends before it starts.".Translate()
        : !IncludeReports && !IncludeTransactions && !IncludeReceipts ? "Choose something to include.".Translate() : null;

    /// <summary>
    /// Company name, then the period's start and end as yyyy-MM-dd; a blank company name leaves a
    /// leading space.
    /// </summary>
    private string PackageName => $"{App.CompanyManager.CompanyData?.Settings.Company.Name} {Period.From:yyyy-MM-dd} {Period.To:yyyy-MM-dd}.zip";

    [RelayCommand]
    private async Task SaveAsZip()
    {
        // The assignment both shows the error and stops here, before the picker opens.
        if ((ErrorMessage = PackageError) != null)
            return;
        // No desktop lifetime or main window means no picker, and then nothing happens.
        var storage = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.StorageProvider;
        var file = storage == null ? null : await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save as Zip".Translate(), SuggestedFileName = PackageName, DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("Zip") { Patterns = ["*.zip"] }],
        });
        // A cancelled picker or a file with no local path does nothing; File.Create replaces an
        // existing file.
        if (file?.TryGetLocalPath() is { } path)
            await Run(() => { using var stream = File.Create(path); WritePackage(stream); }, "Saved the package to {0}.".TranslateFormat(path));
    }

    [RelayCommand]
    private async Task EmailToAccountant()
    {
        // The address is checked first; while it is invalid the package check is skipped and
        // ErrorMessage keeps its last value.
        EmailError = EmailAddress.IsValid(AccountantEmail) ? null : "Enter the accountant's email address.".Translate();
        if (EmailError != null || (ErrorMessage = PackageError) != null)
            return;
        await Run(async () =>
        {
            // Thrown inside Run, so it ends as the error message rather than leaving the command.
            if (!EmailService.IsConfigured)
                throw new InvalidOperationException("No mail server is set up (ZENTAVIA_SMTP_HOST).".Translate());
            var company = App.CompanyManager.CompanyData!.Settings.Company;
            // The whole zip is built in memory and attached as its bytes.
            using var package = new MemoryStream();
            WritePackage(package);
            var greeting = AccountantName.Trim().Length > 0 ? "Hello {0},".TranslateFormat(AccountantName.Trim()) : "Hello,".Translate();
            // TrimEnd removes the blank lines left when Note is empty.
            var body = $"{greeting}\n\n{"Attached are the books of {0} from {1} to {2}.".TranslateFormat(company.Name, DateFormatService.Format(Period.From), DateFormatService.Format(Period.To))}\n\n{Note}".TrimEnd();
            // The sender is the company's address when it is valid, otherwise a fixed address in
            // the code; the subject carries the option text, so a custom range shows the
            // custom-range label rather than the dates.
            await EmailService.SendAsync(EmailAddress.IsValid(company.Email) ? company.Email : "books@zentavia.invalid", AccountantEmail.Trim(),
                "{0}: books for {1}".TranslateFormat(company.Name, SelectedYearOption ?? ""), body, PackageName, package.ToArray(), "application/zip");
        }, "Sent the package to {0}.".TranslateFormat(AccountantEmail.Trim()));
    }

    /// <summary>Builds (and saves or sends) the package, with the status while it runs and the outcome after.</summary>
    private async Task Run(Func<Task> work, string success)
    {
        (ErrorMessage, SuccessMessage, StatusMessage) = (null, null, "Preparing the package...".Translate());
        // Only the four exception types below are caught, logged and shown; success and those
        // failures both clear the status line afterwards.
        try
        {
            await work();
            SuccessMessage = success;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Net.Mail.SmtpException)
        {
            App.ErrorLogger.LogError(ex, Core.Models.Telemetry.ErrorCategory.FileSystem, "SendToAccountantModalViewModel");
            ErrorMessage = ex.Message;
        }
        StatusMessage = null;
    }

    /// <summary>
    /// Wraps synchronous work so both commands share the same messages and error handling.
    /// </summary>
    private Task Run(Action work, string success) => Run(() => { work(); return Task.CompletedTask; }, success);
}
