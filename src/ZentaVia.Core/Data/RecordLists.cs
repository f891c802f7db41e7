/*
 * Takes records out of and back into the company's lists for delete and undo, and numbers new
 * records: each IdGenerator method passes one CompanyData list's ids with its prefix to Next, so
 * an id only counts as used once its record is in the list.
 */
namespace ZentaVia.Core.Data;

/// <summary>Takes records out of and back into the company's lists, for delete and its undo.</summary>
public static class RecordLists
{
    public static void RemoveRecord<T>(List<T> list, T record) => list.Remove(record);

    /// <summary>
    /// Adds the record at the end of the list, not at its old place; the Contains check keeps a
    /// repeated undo from adding it twice.
    /// </summary>
    public static void RestoreRecord<T>(List<T> list, T record)
    {
        if (!list.Contains(record))
            list.Add(record);
    }
}

/// <summary>Makes the ids of new records: a prefix and the next number after the highest in use.</summary>
public class IdGenerator(CompanyData data)
{
    public string NextCustomerId() => Next("CUS", data.Customers.Select(c => c.Id));

    public string NextSupplierId() => Next("SUP", data.Suppliers.Select(s => s.Id));

    public string NextRentalItemId() => Next("RNT", data.RentalItems.Select(r => r.Id));

    public string NextRentalRecordId() => Next("RR", data.RentalRecords.Select(r => r.Id));

    public string NextExpenseId() => Next("EXP", data.Expenses.Select(e => e.Id));

    public string NextRecurringExpenseId() => Next("REC", data.RecurringExpenses.Select(r => r.Id));
    public string NextEmployeeId() => Next("EMP", data.Employees.Select(e => e.Id));

    public string NextPayRunId() => Next("PAY", data.PayRuns.Select(p => p.Id));

    /// <summary>
    /// A null prefix numbers under "AST"; any other prefix counts only the assets whose ids carry
    /// that prefix.
    /// </summary>
    public string NextAssetId(string? prefix) => Next(prefix ?? "AST", data.Assets.Select(a => a.Id));

    public string NextProductId() => Next("PRD", data.Products.Select(p => p.Id));

    public string NextCategoryId() => Next("CAT", data.Categories.Select(c => c.Id));

    public string NextLocationId() => Next("LOC", data.Locations.Select(l => l.Id));

    public string NextStockAdjustmentId() => Next("ADJ", data.StockAdjustments.Select(a => a.Id));

    public string NextInvoiceId() => Next("INV", data.Invoices.Select(i => i.Id));

    public string NextRecurringInvoiceId() => Next("REC", data.RecurringInvoices.Select(r => r.Id));

    public string NextInvoiceTemplateId() => Next("TPL", data.InvoiceTemplates.Select(t => t.Id));

    public string NextQuoteId() => Next("QUO", data.Quotes.Select(q => q.Id));

    public string NextRevenueId() => Next("REV", data.Revenues.Select(r => r.Id));

    public string NextReceiptId() => Next("RCT", data.Receipts.Select(r => r.Id));

    /// <summary>
    /// Ids not of the form prefix-number count as 0, so an empty list gives "INV-001", and
    /// "INV-007" with "INV-012" gives "INV-013"; the 000 format pads to three digits but does not
    /// cut longer numbers.
    /// </summary>
    private static string Next(string prefix, IEnumerable<string> ids) =>
        $"{prefix}-{ids.Select(id => int.TryParse(id.AsSpan(prefix.Length + 1), out var n) && id.StartsWith(prefix + "-") ? n : 0).DefaultIfEmpty(0).Max() + 1:000}";
}
