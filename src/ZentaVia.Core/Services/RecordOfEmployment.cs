/*
 * Writes one employee's Record of Employment as a PDF through SimplePdf. Their lines from approved
 * pay runs are paired with each run, sorted newest period first, printed one row each and
 * totalled. That one sorted list drives the last-paid date, the row numbers and both totals.
 */
using System.Globalization;
using ZentaVia.Core.Models.Employees;

namespace ZentaVia.Core.Services;

/// <summary>
/// The Record of Employment: the employee's insurable hours and earnings per pay period, from their approved pay runs,
/// newest first, with the totals (blocks 15A and 15C of the Service Canada form).
/// </summary>
public static class RecordOfEmployment
{
    public static void Write(string path, string employer, Employee employee, IEnumerable<PayRun> runs)
    {
        // An employee with two lines in one run gets two rows, and unapproved runs are skipped.
        // Sorting by PeriodEnd descending puts the newest period at index 0, which the last-paid
        // date reads.
        var periods = runs.Where(r => r.IsApproved)
            .SelectMany(r => r.Lines.Where(l => l.EmployeeId == employee.Id).Select(l => (Run: r, Line: l)))
            .OrderByDescending(p => p.Run.PeriodEnd).ToList();
        using var pdf = new SimplePdf(path);
        pdf.Text("Record of Employment", 18, true);
        pdf.Text($"Employer: {employer}");
        pdf.Text($"Employee: {employee.Name}    SIN: {FormatSin(employee.Sin)}    Province of work: {employee.Province}");
        pdf.Text($"Occupation: {employee.Position}");
        pdf.Text($"First day worked: {Date(employee.StartDate)}    Last day for which paid: {(periods.Count > 0 ? Date(periods[0].Run.PeriodEnd) : "-")}");
        if (employee.EndDate is { } end)
            pdf.Text($"Employment ended: {Date(end)}");
        pdf.Rule();
        float[] columns = [0, 70, 170, 270, 370];
        pdf.Row(columns, true, "Period", "From", "To", "Insurable hours", "Insurable earnings");
        // Rows count down so the oldest period is 1: with three periods the rows read 3, 2, 1.
        var number = periods.Count;
        foreach (var (run, line) in periods)
            pdf.Row(columns, false, (number--).ToString(CultureInfo.InvariantCulture), Date(run.PeriodStart), Date(run.PeriodEnd), Amount(line.Hours), Amount(line.Gross));
        pdf.Rule();
        pdf.Row(columns, true, "Total", "", "", Amount(periods.Sum(p => p.Line.Hours)), Amount(periods.Sum(p => p.Line.Gross)));
        pdf.Text($"Total insurable hours (15A): {Amount(periods.Sum(p => p.Line.Hours))}    Total insurable earnings (15C): {Amount(periods.Sum(p => p.Line.Gross))}");
    }

    /// <summary>A SIN as 123 456 789.</summary>
    public static string FormatSin(string sin) => sin.Length == 9 ? $"{sin[..3]} {sin[3..6]} {sin[6..]}" : sin;

    /// <summary>
    /// ISO dates contain an inner hyphen, so SimplePdf does not take them for amounts and
    /// left-aligns them.
    /// </summary>
    private static string Date(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Amount(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);
}
