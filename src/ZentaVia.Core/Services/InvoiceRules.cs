using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Invoices;

namespace ZentaVia.Core.Services;

/// <summary>What may happen to an invoice and what it changes: payments, refunds, recurring drafts, the active template.</summary>
public static class InvoiceRules
{
    /// <summary>Why a payment of <paramref name="amount"/> is refused, or null: it must be above zero and at most what is owed.</summary>
    public static string? PaymentError(Invoice invoice, decimal amount) =>
        amount <= 0 ? "Enter an amount above zero."
        : amount > invoice.Balance ? "The amount is more than the balance owed."
        : null;

    /// <summary>
    /// Only sent, partially paid or overdue invoices that still owe something take a payment.
    /// </summary>
    public static bool CanRecordPayment(Invoice invoice) =>
        invoice.Status is InvoiceStatus.Sent or InvoiceStatus.PartiallyPaid or InvoiceStatus.Overdue && invoice.Balance > 0;

    public static bool CanRefund(Invoice invoice) => invoice.Status is InvoiceStatus.Paid or InvoiceStatus.PartiallyPaid;

    /// <summary>
    /// Expects CanRecordPayment and PaymentError to have passed; it checks neither.
    /// </summary>
    public static void RecordPayment(Invoice invoice, decimal amount, DateTime date, string method)
    {
        invoice.Payments.Add(new InvoicePayment { Date = date, Amount = amount, Method = method });
        // The status is read after the payment is added, so a payment that clears the balance
        // marks the invoice Paid.
        invoice.Status = invoice.Balance <= 0 ? InvoiceStatus.Paid : InvoiceStatus.PartiallyPaid;
        invoice.AddHistory("Payment recorded", $"{amount:0.00}");
    }

    /// <summary>Gives back everything paid.</summary>
    public static void Refund(Invoice invoice)
    {
        invoice.RefundedAmount = invoice.AmountPaid;
        invoice.Status = InvoiceStatus.Refunded;
        // Ledger dates the refund by the last history entry named "Refunded", so this action text
        // must stay as it is.
        invoice.AddHistory("Refunded", $"{invoice.RefundedAmount:0.00}");
    }

    /// <summary>
    /// Only a draft becomes Sent; sending again just logs. Leaving draft is what puts the invoice
    /// in the ledger.
    /// </summary>
    public static void MarkSent(Invoice invoice, string to)
    {
        if (invoice.Status == InvoiceStatus.Draft)
            invoice.Status = InvoiceStatus.Sent;
        invoice.AddHistory("Sent", to);
    }

    /// <summary>A new draft with the same customer, lines and terms, dated today.</summary>
    public static Invoice Duplicate(Invoice source, string id, DateTime today)
    {
        var copy = source.Clone();
        copy.Id = id;
        // Keeps the payment term. Issued 1 March and due 31 March, then duplicated on 10 June, the
        // copy is due 10 July.
        copy.DueDate = today + (source.DueDate - source.IssueDate);
        (copy.IssueDate, copy.CreatedAt, copy.Status, copy.RefundedAmount) = (today, DateTime.Now, InvoiceStatus.Draft, 0);
        (copy.Payments, copy.History, copy.QuoteId, copy.RecurringInvoiceId) = ([], [], null, null);
        copy.AddHistory("Created", $"Duplicate of {source.Id}");
        return copy;
    }

    /// <summary>The draft a recurring invoice makes on <paramref name="issueDate"/>.</summary>
    public static Invoice FromRecurring(RecurringInvoice recurring, string id, DateTime issueDate)
    {
        var invoice = new Invoice
        {
            Id = id, CustomerId = recurring.CustomerId, IssueDate = issueDate, DueDate = issueDate.AddDays(recurring.PaymentTermsDays),
            LineItems = recurring.LineItems.Select(l => l.Clone()).ToList(), TaxRate = recurring.TaxRate,
            RecurringInvoiceId = recurring.Id, CreatedAt = DateTime.Now
        };
        invoice.AddHistory("Created", $"From recurring invoice {recurring.Id}");
        return invoice;
    }

    /// <summary>Makes a draft for every due date up to <paramref name="today"/> of each running recurring invoice.</summary>
    public static List<Invoice> GenerateDue(CompanyData data, DateTime today)
    {
        var made = new List<Invoice>();
        foreach (var recurring in data.RecurringInvoices.Where(r => !r.IsPaused))
        {
            // Catches up every missed date in one call, and the end date is included.
            while (recurring.NextDate.Date <= today.Date && (recurring.EndDate is not { } end || recurring.NextDate.Date <= end.Date))
            {
                var invoice = FromRecurring(recurring, new IdGenerator(data).NextInvoiceId(), recurring.NextDate.Date);
                data.Invoices.Add(invoice);
                made.Add(invoice);
                recurring.LastInvoiceId = invoice.Id;
                // Advance must return a later date, or this loop never ends. A paused schedule
                // keeps its NextDate and catches up when resumed.
                recurring.NextDate = recurring.Advance(recurring.NextDate);
            }
        }
        return made;
    }

    /// <summary>The company's templates, with the built-in ones added when it has none.</summary>
    public static List<InvoiceTemplate> Templates(CompanyData data)
    {
        // Stores the built-ins in the company's own list, so this runs only once. Only Classic
        // starts active.
        if (data.InvoiceTemplates.Count == 0)
        {
            data.InvoiceTemplates.AddRange(
            [
                new InvoiceTemplate { Id = "TPL-001", Name = "Classic", Description = "Blue header", IsActive = true },
                new InvoiceTemplate { Id = "TPL-002", Name = "Modern", Description = "Dark header", HeaderColor = "#111827", AccentColor = "#E5E7EB", TextColor = "#111827", SecondaryColor = "#4B5563" },
                new InvoiceTemplate { Id = "TPL-003", Name = "Fresh", Description = "Green header", HeaderColor = "#059669", AccentColor = "#D1FAE5", TextColor = "#064E3B", SecondaryColor = "#6B7280" },
            ]);
        }
        return data.InvoiceTemplates;
    }

    /// <summary>The template an invoice is drawn with: its own, else the active one, else the first.</summary>
    public static InvoiceTemplate TemplateFor(CompanyData data, Invoice? invoice)
    {
        var templates = Templates(data);
        return templates.FirstOrDefault(t => t.Id == invoice?.TemplateId) ?? templates.FirstOrDefault(t => t.IsActive) ?? templates[0];
    }

    public static void SetActive(CompanyData data, InvoiceTemplate template)
    {
        // Passing a template that is not in the list leaves none active, and TemplateFor then uses
        // the first.
        foreach (var t in Templates(data))
            t.IsActive = t == template;
    }
}
