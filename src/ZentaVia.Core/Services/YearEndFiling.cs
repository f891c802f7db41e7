/*
 * Builds a year's T4 slips from approved pay runs, checks them, and writes three files from the
 * same slips. Slips picks each employee's lines by pay-date year. BlockingIssues and Warnings
 * report what to fix or review. WriteSlipsPdf, WriteReturnXml and WriteRl1Worksheets then render
 * the slips as a PDF, an XML return and a CSV. Each writer creates the target folder first.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using ZentaVia.Core.Models.Employees;

namespace ZentaVia.Core.Services;

/// <summary>One employee's year on the T4 (and the RL-1 in Quebec): the sums of their approved pay run lines.</summary>
public record T4Slip(Employee Employee, IReadOnlyList<PayRunLine> Lines)
{
    /// <summary>
    /// One line in QC makes the whole slip Quebec, so all its pension amounts are reported as QPP
    /// and box 22 holds only the federal tax.
    /// </summary>
    public bool IsQuebec => Lines.Any(l => l.Province == "QC");
    /// <summary>
    /// Takes the province of the last line in the order the runs were given, not the latest date;
    /// with no lines it falls back to the employee's own province.
    /// </summary>
    public string Province => Lines.LastOrDefault()?.Province ?? Employee.Province;
    /// <summary>
    /// Each figure is a plain sum over the lines, zero when there are none; Cpp and Cpp2 carry QPP
    /// amounts on Quebec slips, as the box labels show.
    /// </summary>
    public decimal Income => Lines.Sum(l => l.Gross);
    public decimal Cpp => Lines.Sum(l => l.Cpp);
    public decimal Cpp2 => Lines.Sum(l => l.Cpp2);
    public decimal Ei => Lines.Sum(l => l.Ei);
    public decimal Qpip => Lines.Sum(l => l.Qpip);
    public decimal FederalTax => Lines.Sum(l => l.FederalTax);
    public decimal ProvincialTax => Lines.Sum(l => l.ProvincialTax);
    public decimal EmployerCpp => Lines.Sum(l => l.EmployerCpp);
    public decimal EmployerEi => Lines.Sum(l => l.EmployerEi);
    public decimal EmployerQpip => Lines.Sum(l => l.EmployerQpip);

    /// <summary>Box 22: income tax deducted; in Quebec only the federal tax (the Quebec tax goes on the RL-1).</summary>
    public decimal T4Tax => IsQuebec ? FederalTax : FederalTax + ProvincialTax;

    /// <summary>What the CRA should have received for this employee: CPP (outside Quebec), EI, and the T4 tax, with the employer's share.</summary>
    public decimal CraRemittable => (IsQuebec ? 0 : Cpp + Cpp2 + EmployerCpp) + Ei + EmployerEi + T4Tax;

    /// <summary>What Revenu Québec should have received: QPP, QPIP and Quebec tax, with the employer's share.</summary>
    public decimal Rl1Remittable => IsQuebec ? Cpp + Cpp2 + EmployerCpp + Qpip + EmployerQpip + ProvincialTax : 0;
}

/// <summary>The filer's details for the T4 return.</summary>
public record T4FilingDetails(string PayrollAccount, string ContactName, string ContactPhone, string ContactEmail, string FilingType,
    string Explanation, string Employer, int Year);

/// <summary>
/// Year-end payroll: the T4 slips (and RL-1 figures) of a year from its approved pay runs, the checks made before filing,
/// and the three files: the slips as PDF, the T4 return as XML in the layout of the CRA's Internet file transfer
/// (T619 transmitter record and T4 slips and summary), and the RL-1 worksheets as CSV.
/// </summary>
public static class YearEndFiling
{
    /// <summary>
    /// Runs count by pay date, so a run for a December period paid in January belongs to the next
    /// year's slips. Employees with no lines that year get no slip, and slips are ordered by name.
    /// </summary>
    public static List<T4Slip> Slips(IEnumerable<Employee> employees, IEnumerable<PayRun> runs, int year)
    {
        var lines = runs.Where(r => r.IsApproved && r.PayDate.Year == year).SelectMany(r => r.Lines).ToList();
        return employees.Select(e => new T4Slip(e, lines.Where(l => l.EmployeeId == e.Id).ToList()))
            .Where(s => s.Lines.Count > 0).OrderBy(s => s.Employee.Name).ToList();
    }

    /// <summary>What blocks filing: runs whose figures do not add up, slips without a valid SIN.</summary>
    public static List<string> BlockingIssues(IEnumerable<PayRun> runs, IEnumerable<T4Slip> slips, int year, Func<string, bool> isValidSin)
    {
        var issues = new List<string>();
        // Uses the same approval and pay-year filter as Slips, so each issue concerns a run that
        // feeds the slips.
        foreach (var run in runs.Where(r => r.IsApproved && r.PayDate.Year == year))
        foreach (var line in run.Lines)
        {
            // Checks two identities per line. For example, regular 2,000.00 + bonus 0 + vacation
            // 80.00 must give gross 2,080.00, and with 500.00 of deductions, net must be 1,580.00.
            // A line failing either check gets one message.
            if (line.Gross != line.RegularPay + line.Bonus + line.VacationPay || line.Net != line.Gross - line.Deductions)
                issues.Add($"Pay run {run.Id} ({run.PayDate:yyyy-MM-dd}): {line.EmployeeName}'s pay does not add up (gross {line.Gross:N2}, deductions {line.Deductions:N2}, net {line.Net:N2}).");
        }
        // SIN validity is left to the caller's predicate; each failing slip adds one message after
        // the pay-run issues.
        issues.AddRange(slips.Where(s => !isValidSin(s.Employee.Sin)).Select(s => $"{s.Employee.Name} has no valid SIN; a T4 cannot be filed without one."));
        return issues;
    }

    /// <summary>What is worth checking: contributions above the year's maximums.</summary>
    public static List<string> Warnings(IEnumerable<T4Slip> slips, PayrollRates rates, int year)
    {
        var warnings = new List<string>();
        if (rates.Year != year)
            warnings.Add($"The pay runs of {year} were worked out with the {rates.Year} rates.");
        foreach (var s in slips)
        {
            // Quebec slips are held to the QPP maximum, others to the CPP one; only Cpp is
            // compared, not Cpp2.
            var maxPension = s.IsQuebec ? rates.MaxQpp : rates.MaxCpp;
            if (s.Cpp > maxPension)
                warnings.Add($"{s.Employee.Name}: {(s.IsQuebec ? "QPP" : "CPP")} of {s.Cpp:N2} is above the {year} maximum of {maxPension:N2}.");
            if (s.Ei > rates.MaxEi(s.IsQuebec))
                warnings.Add($"{s.Employee.Name}: EI of {s.Ei:N2} is above the {year} maximum of {rates.MaxEi(s.IsQuebec):N2}.");
        }
        return warnings;
    }

    /// <summary>A SIN shown on screen: only its last three digits.</summary>
    public static string MaskSin(string sin) => sin.Length == 9 ? $"*** *** {sin[6..]}" : "—";

    /// <summary>
    /// Each slip gets its own page with its boxes as label and amount rows; box ceilings come from
    /// the rates of the filing year. With no slips, the PDF still has the single blank page
    /// SimplePdf adds on disposal.
    /// </summary>
    public static void WriteSlipsPdf(string path, T4FilingDetails details, IEnumerable<T4Slip> slips)
    {
        using var pdf = new SimplePdf(path);
        // The label sits at the left edge. The amount is in the last column, so SimplePdf
        // right-aligns it to the page width less both margins.
        float[] columns = [0, 320];
        foreach (var s in slips)
        {
            pdf.NewPage();
            pdf.Text($"T4 Statement of Remuneration Paid - {details.Year}", 16, true);
            pdf.Text($"Employer: {details.Employer}    Payroll account: {details.PayrollAccount}");
            pdf.Text($"Employee: {s.Employee.Name}    SIN: {RecordOfEmployment.FormatSin(s.Employee.Sin)}    Province of employment (10): {s.Province}");
            pdf.Rule();
            foreach (var (box, label, amount) in Boxes(s, PayrollRates.For(details.Year)))
                pdf.Row(columns, false, $"{box}  {label}", Amount(amount));
        }
    }

    /// <summary>The T4 boxes of a slip that hold an amount.</summary>
    private static IEnumerable<(string Box, string Label, decimal Amount)> Boxes(T4Slip s, PayrollRates rates) =>
        new (string Box, string Label, decimal Amount)[]
        {
            ("14", "Employment income", s.Income),
            (s.IsQuebec ? "17" : "16", s.IsQuebec ? "Employee's QPP contributions" : "Employee's CPP contributions", s.Cpp),
            (s.IsQuebec ? "17A" : "16A", s.IsQuebec ? "Employee's second QPP contributions" : "Employee's second CPP contributions", s.Cpp2),
            ("18", "Employee's EI premiums", s.Ei),
            ("22", "Income tax deducted", s.T4Tax),
            ("24", "EI insurable earnings", Math.Min(s.Income, rates.EiMaxInsurable)),
            ("26", "CPP/QPP pensionable earnings", Math.Min(s.Income, rates.Ympe)),
            ("55", "Employee's PPIP premiums", s.Qpip),
            ("56", "PPIP insurable earnings", s.IsQuebec ? Math.Min(s.Income, rates.QpipMaxInsurable) : 0),
        }.Where(b => b.Amount != 0 || b.Box is "14" or "22");

    /// <summary>The T4 return: the T619 transmitter record, one T4Slip per employee, and the T4Summary.</summary>
    public static void WriteReturnXml(string path, T4FilingDetails d, IReadOnlyList<T4Slip> slips)
    {
        // Keeps only digits, so "(613) 555-0142" becomes 6135550142: area code 613 and number
        // 555-0142. At least six digits are needed for the slices in Contact.
        var phone = new string(d.ContactPhone.Where(char.IsDigit).ToArray());
        // Spaces are removed and letters upper-cased, e.g. "123456789 rp 0001" becomes
        // 123456789RP0001; the result fills every bn element and the submission reference.
        var account = d.PayrollAccount.Replace(" ", "").ToUpperInvariant();
        XElement Contact() => new("CNTC", new XElement("cntc_nm", d.ContactName), new XElement("cntc_area_cd", phone[..3]),
            new XElement("cntc_phn_nbr", $"{phone[3..6]}-{phone[6..]}"));
        // Fixed two decimals, invariant culture, no grouping: 1234.5 is written 1234.50.
        XElement Money(string name, decimal value) => new(name, value.ToString("0.00", CultureInfo.InvariantCulture));
        var rates = PayrollRates.For(d.Year);
        // Slip elements come first, then one T4Summary. LINQ to XML skips null children, such as
        // PPIP amounts on non-Quebec slips or the amendment note on an original filing ("O").
        // Summary CPP totals leave out Quebec slips, while income, EI, tax and tot_rpt_amt cover
        // all slips.
        var t4 = new XElement("T4",
            slips.Select(s => new XElement("T4Slip",
                new XElement("EE_NM", new XElement("snm", Surname(s.Employee.Name)), new XElement("gvn_nm", GivenName(s.Employee.Name))),
                new XElement("sin", s.Employee.Sin),
                new XElement("empe_nbr", s.Employee.Id),
                new XElement("bn", account),
                new XElement("cpp_qpp_xmpt_cd", 0),
                new XElement("ei_xmpt_cd", 0),
                new XElement("rpt_tcd", d.FilingType),
                new XElement("empt_prov_cd", s.Province),
                new XElement("T4_AMT",
                    Money("empt_incamt", s.Income),
                    Money(s.IsQuebec ? "qpp_cntrb_amt" : "cpp_cntrb_amt", s.Cpp),
                    Money(s.IsQuebec ? "qppe_cntrb_amt" : "cppe_cntrb_amt", s.Cpp2),
                    Money("empe_eip_amt", s.Ei),
                    Money("itx_ddct_amt", s.T4Tax),
                    Money("ei_insu_ern_amt", Math.Min(s.Income, rates.EiMaxInsurable)),
                    Money("cpp_qpp_ern_amt", Math.Min(s.Income, rates.Ympe)),
                    s.IsQuebec ? Money("prov_pip_amt", s.Qpip) : null,
                    s.IsQuebec ? Money("prov_insu_ern_amt", Math.Min(s.Income, rates.QpipMaxInsurable)) : null))),
            new XElement("T4Summary",
                new XElement("bn", account),
                new XElement("EMPR_NM", new XElement("l1_nm", d.Employer)),
                Contact(),
                new XElement("tx_yr", d.Year),
                new XElement("slp_cnt", slips.Count),
                new XElement("rpt_tcd", d.FilingType),
                d.FilingType == "O" ? null : new XElement("amnd_note", d.Explanation),
                new XElement("T4_TAMT",
                    Money("tot_empt_incamt", slips.Sum(s => s.Income)),
                    Money("tot_empe_cpp_amt", slips.Where(s => !s.IsQuebec).Sum(s => s.Cpp)),
                    Money("tot_empe_cppe_amt", slips.Where(s => !s.IsQuebec).Sum(s => s.Cpp2)),
                    Money("tot_empe_eip_amt", slips.Sum(s => s.Ei)),
                    Money("tot_itx_ddct_amt", slips.Sum(s => s.T4Tax)),
                    Money("tot_empr_cpp_amt", slips.Where(s => !s.IsQuebec).Sum(s => s.EmployerCpp)),
                    Money("tot_empr_eip_amt", slips.Sum(s => s.EmployerEi)),
                    Money("tot_rpt_amt", slips.Sum(s => s.CraRemittable)))));
        // The T619 transmitter record and the return sit side by side under Submission. The
        // reference joins the year with at most the first six characters of the account: 2024 and
        // 123456789RP0001 give 2024123456.
        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("Submission",
                new XElement("T619",
                    new XElement("sbmt_ref_id", $"{d.Year}{account[..Math.Min(6, account.Length)]}"),
                    new XElement("rpt_tcd", d.FilingType),
                    new XElement("trnmtr_nbr", "MM555555"),
                    new XElement("trnmtr_tcd", 1),
                    new XElement("summ_cnt", 1),
                    new XElement("lang_cd", "E"),
                    new XElement("TRNMTR_NM", new XElement("l1_nm", d.Employer)),
                    Contact(),
                    new XElement("cntc_email_area", d.ContactEmail)),
                new XElement("Return", t4)));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Indented UTF-8 without a byte order mark; the writer is disposed at the end of the
        // method, which flushes the file.
        using var writer = System.Xml.XmlWriter.Create(path, new System.Xml.XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
        document.Save(writer);
    }

    /// <summary>The RL-1 figures per Quebec employee: boxes A (income), B.A (QPP), C (EI), H (QPIP), E (Quebec tax), G and I.</summary>
    public static void WriteRl1Worksheets(string path, string quebecNumber, int year, IEnumerable<T4Slip> slips)
    {
        var rates = PayrollRates.For(year);
        var csv = new StringBuilder($"RL-1 worksheets {year},Revenu Québec number {quebecNumber}\n");
        csv.AppendLine("Employee,SIN,A Employment income,B.A QPP contributions,C EI premiums,H QPIP premiums,E Quebec income tax,G QPP pensionable salary,I QPIP eligible salary");
        // Only Quebec slips get a row. B.A adds the first and second QPP contributions, and E is
        // the provincial tax that T4Tax leaves out for Quebec.
        foreach (var s in slips.Where(s => s.IsQuebec))
            csv.AppendLine(string.Join(",", Quote(s.Employee.Name), s.Employee.Sin, Amount(s.Income), Amount(s.Cpp + s.Cpp2), Amount(s.Ei), Amount(s.Qpip),
                Amount(s.ProvincialTax), Amount(Math.Min(s.Income, rates.Ympe)), Amount(Math.Min(s.Income, rates.QpipMaxInsurable))));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, csv.ToString());
    }

    /// <summary>
    /// Splits on single spaces: the last word is the surname and the words before it the given
    /// name, so a one-word name has an empty given name.
    /// </summary>
    private static string Surname(string name) => name.Trim().Split(' ').Last();

    private static string GivenName(string name) => string.Join(' ', name.Trim().Split(' ').SkipLast(1));

    /// <summary>
    /// Only a name with a comma is quoted, with any inner quotes doubled, so it stays one CSV cell.
    /// </summary>
    private static string Quote(string text) => text.Contains(',') ? $"\"{text.Replace("\"", "\"\"")}\"" : text;

    /// <summary>
    /// Unlike the RecordOfEmployment amounts, this has no thousands separator, so an amount never
    /// splits into two CSV cells: 1234.5 is 1234.50.
    /// </summary>
    private static string Amount(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
