/*
 * Turns rows of field values, keyed by field name, into company records of the named kind, and
 * counts what happened to each row. Write picks the builder for the target, and Put looks for an
 * existing match, then adds, replaces or skips the record. Each add or replace pushes an undo/redo
 * pair onto Changes. Money and Date turn spreadsheet text into amounts and dates. The lists inside
 * the data passed in are changed directly, so that data holds the import as soon as Write returns.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ZentaVia.Core.Data;
using ZentaVia.Core.Models;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Core.Models.Inventory;
using ZentaVia.Core.Models.Invoices;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Services.Import;

/// <summary>
/// Writes imported rows (field values by field name) into the company data. A row that names an existing record
/// (same name; for transactions the same date, party and amount) replaces it, or is skipped when existing records are
/// not to be overwritten. Every change is kept so the whole import can be undone.
/// </summary>
public class ImportWriter(CompanyData data, bool dontOverwrite)
{
    /// <summary>The changes made: how to take each back and do it again.</summary>
    public List<(Action Undo, Action Redo)> Changes { get; } = [];

    /// <summary>
    /// These tallies run across every Write call; a customer that CustomerId creates on the fly is
    /// not counted in Added.
    /// </summary>
    public int Added { get; private set; }
    public int Replaced { get; private set; }
    public int Skipped { get; private set; }

    /// <summary>
    /// A new IdGenerator over the data is built on every access; nothing is kept between calls.
    /// </summary>
    private IdGenerator Ids => new(data);

    public void Write(string target, IEnumerable<Dictionary<string, string>> rows)
    {
        foreach (var row in rows)
        {
            // A field the row lacks reads as an empty string and every value is trimmed, so a
            // blank cell and a missing column behave alike.
            string Get(string field) => row.TryGetValue(field, out var v) ? v.Trim() : "";
            switch (target)
            {
                // A row with a blank name fails the when clause and falls to default, where it is
                // counted as skipped.
                case "Customers" when Get("Name") is { Length: > 0 } name:
                    Put(data.Customers, c => Same(c.Name, name), id => new Customer { Id = id ?? Ids.NextCustomerId(), Name = name, Email = Get("Email"), Phone = Get("Phone"), Address = Get("Address") }, c => c.Id);
                    break;
                case "Suppliers" when Get("Name") is { Length: > 0 } name:
                    Put(data.Suppliers, s => Same(s.Name, name), id => new Supplier
                    {
                        Id = id ?? Ids.NextSupplierId(), Name = name, ContactPerson = Get("ContactPerson"), Email = Get("Email"), Phone = Get("Phone"),
                        Country = Get("Country"), PaymentTerms = Get("PaymentTerms")
                    }, s => s.Id);
                    break;
                // Pay rate falls back to 0 when empty or unreadable, and province to ON when
                // empty.
                case "Employees" when Get("Name") is { Length: > 0 } name:
                    Put(data.Employees, e => Same(e.Name, name), id => new Employee
                    {
                        Id = id ?? Ids.NextEmployeeId(), Name = name, Position = Get("Position"), PayRate = Money(Get("PayRate")) ?? 0,
                        Province = Get("Province") is { Length: > 0 } p ? p : "ON"
                    }, e => e.Id);
                    break;
                case "Products" when Get("Name") is { Length: > 0 } name:
                    Put(data.Products, p => Same(p.Name, name), id => new Product
                    {
                        Id = id ?? Ids.NextProductId(), Name = name, Sku = Get("Sku"), Description = Get("Description"),
                        ItemType = Get("ItemType").Contains("service", StringComparison.OrdinalIgnoreCase) ? "Service" : "Product",
                        UnitPrice = Money(Get("UnitPrice")) ?? 0, CostPrice = Money(Get("CostPrice")) ?? 0
                    }, p => p.Id);
                    break;
                // Rows whose date or amount does not parse fall to default; a blank or unreadable
                // due date becomes the issue date plus 30 days.
                case "Invoices" when Date(Get("Date")) is { } date && Money(Get("Amount")) is { } amount:
                    // The customer is resolved before Put, so a new name is added to Customers and
                    // recorded in Changes even when the invoice itself is then skipped.
                    var invoiceCustomer = CustomerId(Get("Customer"));
                    Put(data.Invoices, i => i.IssueDate == date && i.CustomerId == invoiceCustomer && i.Total == amount, id => new Invoice
                    {
                        Id = id ?? Ids.NextInvoiceId(), CustomerId = invoiceCustomer, IssueDate = date, DueDate = Date(Get("DueDate")) ?? date.AddDays(30),
                        Status = InvoiceStatus.Sent, CreatedAt = DateTime.Now, Notes = Get("Number") is { Length: > 0 } n ? $"Imported invoice {n}" : "Imported",
                        LineItems = [new LineItem { Description = Get("Number") is { Length: > 0 } num ? $"Invoice {num}" : "Imported invoice", Quantity = 1, UnitPrice = amount }]
                    }, i => i.Id);
                    break;
                case "Revenue" when Date(Get("Date")) is { } date && Money(Get("Amount")) is { } amount:
                    var customer = CustomerId(Get("Customer"));
                    // A blank, unreadable or zero quantity becomes 1, which keeps the division
                    // below defined; amount 100 with quantity 4 gives a unit price of 25.
                    var quantity = Money(Get("Quantity")) is { } q && q != 0 ? q : 1;
                    Put(data.Revenues, r => r.Date == date && r.CustomerId == customer && r.Total == amount, id => new Revenue
                    {
                        Id = id ?? Ids.NextRevenueId(), Date = date, CustomerId = customer, Description = Get("Description"),
                        OriginalCurrency = data.Settings.Localization.Currency,
                        LineItems = [new LineItem { ProductId = ProductId(Get("Description")), Description = Get("Description"), Quantity = quantity, UnitPrice = amount / quantity }]
                    }, r => r.Id);
                    break;
                case "Expenses" when Date(Get("Date")) is { } date && Money(Get("Amount")) is { } amount:
                    var payee = Get("Payee");
                    // The match is on date, payee ignoring case and outer spaces, and the exact
                    // amount; SupplierId stays null when no supplier has the payee's name.
                    Put(data.Expenses, e => e.Date == date && Same(e.Payee, payee) && e.Total == amount, id => new Expense
                    {
                        Id = id ?? Ids.NextExpenseId(), Date = date, Payee = payee, Description = Get("Description"), Amount = amount,
                        Category = Get("Category"), OriginalCurrency = data.Settings.Localization.Currency,
                        SupplierId = data.Suppliers.FirstOrDefault(s => Same(s.Name, payee))?.Id
                    }, e => e.Id);
                    break;
                default:
                    Skipped++;
                    break;
            }
        }
    }

    /// <summary>Adds the record, or replaces the existing one it names (keeping its id), or skips it.</summary>
    private void Put<T>(List<T> list, Func<T, bool> isSame, Func<string?, T> make, Func<T, string> id)
    {
        // Only the first matching record is considered; later duplicates in the list are left as
        // they are.
        var index = list.FindIndex(r => isSame(r));
        if (index < 0)
        {
            var record = make(null);
            list.Add(record);
            // The closures capture the list and this exact record, so undo removes that record and
            // redo adds it back.
            Changes.Add((() => list.Remove(record), () => list.Add(record)));
            Added++;
        }
        else if (dontOverwrite)
            Skipped++;
        else
        {
            // The replacement is built with the old record's id, so the record keeps its id
            // through the import.
            var (before, after) = (list[index], make(id(list[index])));
            list[index] = after;
            // Undo and redo look the record up with IndexOf instead of reusing index, so they
            // still find it after other changes have shifted its position.
            Changes.Add((() => list[list.IndexOf(after)] = before, () => list[list.IndexOf(before)] = after));
            Replaced++;
        }
    }

    /// <summary>The customer with this name, added when new; none when blank.</summary>
    private string CustomerId(string name)
    {
        // A blank name gives an empty customer id rather than creating a nameless customer.
        if (name.Length == 0)
            return "";
        if (data.Customers.FirstOrDefault(c => Same(c.Name, name)) is { } customer)
            return customer.Id;
        customer = new Customer { Id = Ids.NextCustomerId(), Name = name };
        data.Customers.Add(customer);
        Changes.Add((() => data.Customers.Remove(customer), () => data.Customers.Add(customer)));
        return customer.Id;
    }

    /// <summary>
    /// A blank description never matches, not even a product with a blank name.
    /// </summary>
    private string? ProductId(string name) => data.Products.FirstOrDefault(p => name.Length > 0 && Same(p.Name, name))?.Id;

    /// <summary>
    /// Both sides are trimmed and case is ignored, so " Acme " and "ACME" count as the same name.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>An amount as spreadsheets write it: currency signs and thousands commas, (12.50) for a negative.</summary>
    public static decimal? Money(string text)
    {
        // Parentheses around the whole text mark a negative; every character but digits, points
        // and minus signs is then dropped, so "($1,234.50)" becomes 1234.50 and is returned as
        // -1234.50.
        var negative = text.StartsWith('(') && text.EndsWith(')');
        var clean = Regex.Replace(text, @"[^0-9.\-]", "");
        // A result needs a successful parse and at least one digit; anything else, including empty
        // text, gives null.
        return decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) && clean.Any(char.IsDigit) ? negative ? -value : value : null;
    }

    /// <summary>
    /// The fixed formats are tried in order before a general parse, so 03/04/2024 reads as March 4
    /// and day-first is reached only when the first number cannot be a month, as in 25/04/2024; the
    /// time of day is dropped.
    /// </summary>
    public static DateTime? Date(string text) =>
        DateTime.TryParseExact(text, ["yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy", "dd/MM/yyyy", "yyyy/MM/dd", "MMM d, yyyy", "d MMM yyyy"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date.Date : null;
}
