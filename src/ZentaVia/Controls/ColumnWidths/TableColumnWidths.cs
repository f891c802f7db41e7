using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZentaVia.Services;

namespace ZentaVia.Controls.ColumnWidths;

/// <summary>
/// The column widths of one page's table. A header drag sets a width; widths are kept in the per-user settings.
/// </summary>
public abstract partial class TableColumnWidths(string page, Dictionary<string, double> defaults) : ObservableObject
{
    public const double MinimumWidth = 60;

    /// <summary>Where the column menu opens, in the page.</summary>
    [ObservableProperty] private double _columnMenuX;
    [ObservableProperty] private double _columnMenuY;

    protected double Width(string column) =>
        double.TryParse(UserSettings.Get($"Widths.{page}.{column}"), CultureInfo.InvariantCulture, out var width) ? width : defaults[column];

    public void SetWidth(string column, double width)
    {
        if (!defaults.ContainsKey(column))
            return;
        UserSettings.Set($"Widths.{page}.{column}", Math.Max(MinimumWidth, width).ToString(CultureInfo.InvariantCulture));
        OnPropertyChanged(string.Empty);
    }
}

/// <summary>Column widths of the Customers table.</summary>
public class CustomersTableColumnWidths() : TableColumnWidths("Customers", new()
{
    ["Customer"] = 240, ["Phone"] = 140, ["Address"] = 200, ["LastTransaction"] = 140, ["Status"] = 100, ["Actions"] = 130
})
{
    public double CustomerColumnWidth => Width("Customer");
    public double PhoneColumnWidth => Width("Phone");
    public double AddressColumnWidth => Width("Address");
    public double LastTransactionColumnWidth => Width("LastTransaction");
    public double StatusColumnWidth => Width("Status");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Assets table.</summary>
public class AssetsTableColumnWidths() : TableColumnWidths("Assets", new()
{
    ["Asset"] = 170, ["Type"] = 130, ["Purchased"] = 100, ["Cost"] = 100, ["ThisYear"] = 90, ["BookValue"] = 100,
    ["SoldFor"] = 90, ["Status"] = 80, ["Actions"] = 120
})
{
    public double AssetColumnWidth => Width("Asset");
    public double TypeColumnWidth => Width("Type");
    public double PurchasedColumnWidth => Width("Purchased");
    public double CostColumnWidth => Width("Cost");
    public double ThisYearColumnWidth => Width("ThisYear");
    public double BookValueColumnWidth => Width("BookValue");
    public double SoldForColumnWidth => Width("SoldFor");
    public double StatusColumnWidth => Width("Status");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Suppliers table.</summary>
public class SuppliersTableColumnWidths() : TableColumnWidths("Suppliers", new()
{
    ["Supplier"] = 240, ["Contact"] = 150, ["Phone"] = 140, ["Country"] = 130, ["Terms"] = 120, ["Actions"] = 100
})
{
    public double SupplierColumnWidth => Width("Supplier");
    public double ContactColumnWidth => Width("Contact");
    public double PhoneColumnWidth => Width("Phone");
    public double CountryColumnWidth => Width("Country");
    public double TermsColumnWidth => Width("Terms");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Bank matching page's bank lines table.</summary>
public class BankLinesTableColumnWidths() : TableColumnWidths("BankLines", new()
{
    ["Date"] = 110, ["Description"] = 220, ["Amount"] = 110, ["Status"] = 130, ["Matched"] = 260, ["Actions"] = 170
})
{
    public double DateColumnWidth => Width("Date");
    public double DescriptionColumnWidth => Width("Description");
    public double AmountColumnWidth => Width("Amount");
    public double StatusColumnWidth => Width("Status");
    public double MatchedColumnWidth => Width("Matched");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Bank matching page's "Missing from statement" table.</summary>
public class MissingRecordsTableColumnWidths() : TableColumnWidths("MissingRecords", new()
{
    ["Date"] = 120, ["Description"] = 320, ["Amount"] = 140
})
{
    public double DateColumnWidth => Width("Date");
    public double DescriptionColumnWidth => Width("Description");
    public double AmountColumnWidth => Width("Amount");
}

/// <summary>Column widths of the Employees table.</summary>
public class EmployeesTableColumnWidths() : TableColumnWidths("Employees", new()
{
    ["Name"] = 220, ["Position"] = 180, ["EmploymentType"] = 130, ["PayRate"] = 140, ["Status"] = 100, ["Actions"] = 130
})
{
    public double NameColumn => Width("Name");
    public double PositionColumn => Width("Position");
    public double EmploymentTypeColumn => Width("EmploymentType");
    public double PayRateColumn => Width("PayRate");
    public double StatusColumn => Width("Status");
    public double ActionsColumn => Width("Actions");
}

/// <summary>Column widths of the Invoices table, under the names its row binds.</summary>
public class InvoicesTableColumnWidths() : TableColumnWidths("Invoices", new()
{
    ["Id"] = 110, ["Customer"] = 220, ["Date"] = 120, ["DueDate"] = 120, ["Total"] = 120, ["Status"] = 120, ["Actions"] = 280
})
{
    public double Id => Width("Id");
    public double Customer => Width("Customer");
    public double Date => Width("Date");
    public double DueDate => Width("DueDate");
    public double Total => Width("Total");
    public double Status => Width("Status");
    public double Actions => Width("Actions");
}

/// <summary>Column widths of the recurring invoices table, under the names its row binds.</summary>
public class RecurringInvoicesColumnWidths() : TableColumnWidths("RecurringInvoices", new()
{
    ["Header"] = 200, ["Date"] = 130, ["Customer"] = 200, ["Invoice"] = 130, ["Amount"] = 120, ["Actions"] = 130
})
{
    public double HeaderWidth => Width("Header");
    public double DateWidth => Width("Date");
    public double CustomerWidth => Width("Customer");
    public double InvoiceWidth => Width("Invoice");
    public double AmountWidth => Width("Amount");
    public double ActionsWidth => Width("Actions");
}

/// <summary>Column widths of the Quotes table.</summary>
public class QuotesTableColumnWidths() : TableColumnWidths("Quotes", new()
{
    ["QuoteNumber"] = 110, ["Date"] = 120, ["Customer"] = 200, ["ValidUntil"] = 120, ["Total"] = 120, ["Status"] = 110, ["Actions"] = 300
})
{
    public double QuoteNumberColumnWidth => Width("QuoteNumber");
    public double DateColumnWidth => Width("Date");
    public double CustomerColumnWidth => Width("Customer");
    public double ValidUntilColumnWidth => Width("ValidUntil");
    public double TotalColumnWidth => Width("Total");
    public double StatusColumnWidth => Width("Status");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Expenses table; the Receipt column keeps the name ExpectedValue.</summary>
public class ExpensesTableColumnWidths() : TableColumnWidths("Expenses", new()
{
    ["Checkbox"] = 40, ["Id"] = 100, ["Date"] = 110, ["Type"] = 90, ["Category"] = 130, ["Payee"] = 150, ["Description"] = 180,
    ["PaymentMethod"] = 120, ["Quantity"] = 70, ["Amount"] = 125, ["Tax"] = 100, ["Total"] = 125, ["ExpectedValue"] = 80,
    ["Status"] = 130, ["Actions"] = 300
})
{
    public double CheckboxColumnWidth => Width("Checkbox");
    public double IdColumnWidth => Width("Id");
    public double DateColumnWidth => Width("Date");
    public double TypeColumnWidth => Width("Type");
    public double CategoryColumnWidth => Width("Category");
    public double PayeeColumnWidth => Width("Payee");
    public double DescriptionColumnWidth => Width("Description");
    public double PaymentMethodColumnWidth => Width("PaymentMethod");
    public double QuantityColumnWidth => Width("Quantity");
    public double AmountColumnWidth => Width("Amount");
    public double TaxColumnWidth => Width("Tax");
    public double TotalColumnWidth => Width("Total");
    public double ExpectedValueColumnWidth => Width("ExpectedValue");
    public double StatusColumnWidth => Width("Status");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Rental Inventory table.</summary>
public class RentalInventoryTableColumnWidths() : TableColumnWidths("RentalInventory", new()
{
    ["Name"] = 240, ["Status"] = 130, ["Available"] = 110, ["DailyRate"] = 110, ["WeeklyRate"] = 110, ["MonthlyRate"] = 120, ["Actions"] = 170
})
{
    public double NameColumnWidth => Width("Name");
    public double StatusColumnWidth => Width("Status");
    public double AvailableColumnWidth => Width("Available");
    public double DailyRateColumnWidth => Width("DailyRate");
    public double WeeklyRateColumnWidth => Width("WeeklyRate");
    public double MonthlyRateColumnWidth => Width("MonthlyRate");
    public double ActionsColumnWidth => Width("Actions");
}

/// <summary>Column widths of the Revenue table, named as the code-built revenue row binds them.</summary>
public class RevenueTableColumnWidths() : TableColumnWidths("Revenue", new()
{
    ["Checkbox"] = 40, ["Id"] = 110, ["Customer"] = 180, ["Product"] = 160, ["Date"] = 110, ["Quantity"] = 70, ["UnitPrice"] = 100,
    ["Shipping"] = 90, ["Tax"] = 90, ["Discount"] = 90, ["Total"] = 110, ["Receipt"] = 80, ["Status"] = 120, ["Invoice"] = 100, ["Actions"] = 250
})
{
    public double Checkbox => Width("Checkbox");
    public double Id => Width("Id");
    public double Customer => Width("Customer");
    public double Product => Width("Product");
    public double Date => Width("Date");
    public double Quantity => Width("Quantity");
    public double UnitPrice => Width("UnitPrice");
    public double Shipping => Width("Shipping");
    public double Tax => Width("Tax");
    public double Discount => Width("Discount");
    public double Total => Width("Total");
    public double Receipt => Width("Receipt");
    public double Status => Width("Status");
    public double Invoice => Width("Invoice");
    public double Actions => Width("Actions");
}

/// <summary>Column widths of the Receipts list, named as the code-built receipts header binds them.</summary>
public class ReceiptsTableColumnWidths() : TableColumnWidths("Receipts", new()
{
    ["Id"] = 140, ["Supplier"] = 220, ["Date"] = 130, ["Type"] = 110, ["Amount"] = 120, ["Actions"] = 170
})
{
    public double IdColumn => Width("Id");
    public double SupplierColumn => Width("Supplier");
    public double DateColumn => Width("Date");
    public double TypeColumn => Width("Type");
    public double AmountColumn => Width("Amount");
    public double ActionsColumn => Width("Actions");
}
