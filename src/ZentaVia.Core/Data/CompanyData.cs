using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Assets;
using ZentaVia.Core.Models.Rentals;
using ZentaVia.Core.Models.Dashboard;
using ZentaVia.Core.Models.Insights;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Quotes;
using ZentaVia.Core.Models.Reports;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Core.Models.BankMatching;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Data;

/// <summary>
/// Everything one company file holds: the company's settings and one list per kind of record.
/// The file is this object as JSON.
/// </summary>
public class CompanyData
{
    /// <summary>
    /// Every member below starts as an empty list or new object rather than null, so a new company
    /// can be added to straight away.
    /// </summary>
    public CompanySettings Settings { get; set; } = new();

    public List<Customer> Customers { get; set; } = [];

    public List<Supplier> Suppliers { get; set; } = [];

    public List<RentalItem> RentalItems { get; set; } = [];

    public List<RentalRecord> RentalRecords { get; set; } = [];

    public List<Expense> Expenses { get; set; } = [];

    public List<RecurringExpenseSchedule> RecurringExpenses { get; set; } = [];

    public List<ReceiptSearchTask> ReceiptSearchTasks { get; set; } = [];

    public List<FixedAsset> Assets { get; set; } = [];

    public List<Product> Products { get; set; } = [];

    public List<Category> Categories { get; set; } = [];

    public List<Location> Locations { get; set; } = [];

    public List<StockAdjustment> StockAdjustments { get; set; } = [];

    public List<Invoice> Invoices { get; set; } = [];

    public List<RecurringInvoice> RecurringInvoices { get; set; } = [];

    public List<InvoiceTemplate> InvoiceTemplates { get; set; } = [];

    public List<Quote> Quotes { get; set; } = [];

    public List<BankStatementLine> BankLines { get; set; } = [];

    public List<Employee> Employees { get; set; } = [];

    public List<PayRun> PayRuns { get; set; } = [];

    public List<Revenue> Revenues { get; set; } = [];

    public List<Receipt> Receipts { get; set; } = [];

    /// <summary>The saved report set-ups of the Reports page.</summary>
    public List<ReportTemplate> ReportTemplates { get; set; } = [];

    /// <summary>The rules that categorise new expenses (Settings).</summary>
    public List<CategoryRule> CategoryRules { get; set; } = [];

    /// <summary>The dashboard's rows of widgets as last saved; null until the layout is first changed (the default shows).</summary>
    public List<DashboardRowData>? DashboardLayout { get; set; }

    /// <summary>Live predictions (Insights), kept when made so they can be checked once their month has passed.</summary>
    public List<StoredPrediction> Predictions { get; set; } = [];

    /// <summary>A sample company to look around in: dashboard changes are not kept.</summary>
    public bool IsSampleCompany { get; set; }

    /// <summary>Exchange rates fetched for this company, by <c>FROM>TO@yyyy-MM-dd</c>.</summary>
    public Dictionary<string, decimal> ExchangeRates { get; set; } = new();

    /// <summary>Raised when the data changed and should be saved.</summary>
    public event EventHandler? Modified;

    /// <summary>
    /// This only raises the event. Changing the lists or settings directly does not raise it, so
    /// callers must call this after each change for the data to be saved.
    /// </summary>
    public void MarkAsModified() => Modified?.Invoke(this, EventArgs.Empty);
}

public class CompanySettings
{
    public CompanyInfo Company { get; set; } = new();

    public LocalizationSettings Localization { get; set; } = new();

    /// <summary>The money in the bank on the day the books start, in the company currency.</summary>
    public decimal OpeningBankBalance { get; set; }

    /// <summary>
    /// The copy shares nothing with this object that could be edited. Company is a record copied
    /// with `with`, and its members are strings. Localization is rebuilt from Currency alone, so a
    /// property added to LocalizationSettings must also be copied here, or it falls back to its
    /// default in the copy.
    /// </summary>
    public CompanySettings Clone() => new()
    {
        Company = Company with { },
        Localization = new LocalizationSettings { Currency = Localization.Currency },
        OpeningBankBalance = OpeningBankBalance
    };
}

/// <summary>
/// This is a record so that `with { }` in CompanySettings.Clone can copy it.
/// </summary>
public record CompanyInfo
{
    public string Name { get; set; } = "";
    public string BusinessType { get; set; } = "";
    public string Industry { get; set; } = "";
    public string PhoneCountry { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public string City { get; set; } = "";
    public string Address { get; set; } = "";

    /// <summary>The logo image (PNG or JPG) as base64, or null.</summary>
    public string? Logo { get; set; }
}

public class LocalizationSettings
{
    /// <summary>
    /// A company with no currency set keeps its books in USD.
    /// </summary>
    public string Currency { get; set; } = "USD";
}
