/*
 * Year-end tests build a company with one Ontario and one Quebec employee and two approved pay
 * runs of hand-set amounts. Through the shared YearEndModalViewModel they check slip rows and
 * totals, filing-detail validation, blocking issues and the T4 XML and RL-1 worksheet files it
 * writes. Each test calls CompanyWithTwoPayRuns and then Open before reading or exporting. Export
 * paths are read back from Status by cutting off its fixed prefix.
 */
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Modals;
using ZentaVia.ViewModels;

namespace ZentaVia.Tests;

public class YearEndTests
{
    private static YearEndModalViewModel YearEnd => App.YearEndModalViewModel;

    /// <summary>A company with Ana (Ontario) and Marc (Quebec) and two approved 2025 pay runs of hand-set figures.</summary>
    private static void CompanyWithTwoPayRuns()
    {
        // The employees and pay runs are added straight to the company data, without going through
        // any view model.
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Maple Shop");
        var data = App.CompanyManager.CompanyData!;
        data.Employees.Add(new Employee { Id = "EMP-001", Name = "Ana Lee", Sin = "046454286", Province = "ON" });
        data.Employees.Add(new Employee { Id = "EMP-002", Name = "Marc Roy", Sin = "130692544", Province = "QC" });
        // Pay days are 14*i of the same month, so days 14 and 28. The second run's date appears in
        // the blocking-issue message.
        for (var i = 1; i <= 2; i++)
        {
            data.PayRuns.Add(new PayRun
            {
                Id = $"PAY-00{i}", IsApproved = true, PayDate = new DateTime(2025, 3, 14 * i),
                Lines =
                [
                    Line("EMP-001", "Ana Lee", "ON", 2000, cpp: 110.99m, ei: 32.80m, qpip: 0, federal: 176.89m, provincial: 92.06m),
                    Line("EMP-002", "Marc Roy", "QC", 3000, cpp: 183.38m, ei: 39.30m, qpip: 14.82m, federal: 296.30m, provincial: 351.73m),
                ]
            });
        }
    }

    /// <summary>
    /// Builds one pay line. Employer CPP equals employee CPP, employer EI is 1.4 × employee EI
    /// (32.80 → 45.92), and employer QPIP is 1.4008 × QPIP rounded to cents (14.82 → 20.76, 41.52
    /// over two runs).
    /// </summary>
    private static PayRunLine Line(string id, string name, string province, decimal gross, decimal cpp, decimal ei, decimal qpip, decimal federal, decimal provincial)
    {
        var line = new PayRunLine
        {
            EmployeeId = id, EmployeeName = name, Province = province, RegularPay = gross, Gross = gross, Cpp = cpp, Ei = ei, Qpip = qpip,
            FederalTax = federal, ProvincialTax = provincial, EmployerCpp = cpp, EmployerEi = Math.Round(ei * 1.4m, 2), EmployerQpip = Math.Round(qpip * 1.4008m, 2)
        };
        // Net is set from Deductions so the line adds up. The blocking-issue test breaks this by
        // adding 10 to one Net.
        line.Net = gross - line.Deductions;
        return line;
    }

    /// <summary>
    /// These are valid details for every required field. The account number has spaces, which the
    /// XML drops, giving 123456789RP0001.
    /// </summary>
    private static void FillDetails()
    {
        (YearEnd.PayrollAccountNumber, YearEnd.ContactName, YearEnd.ContactPhone, YearEnd.ContactEmail, YearEnd.RlIdentificationNumber) =
            ("123456789 RP 0001", "Jo Maple", "403 555 1234", "jo@maple.ca", "1234567890RS0001");
    }

    [AvaloniaFact]
    public void Rows_and_totals_come_from_the_years_approved_pay_runs()
    {
        CompanyWithTwoPayRuns();
        var window = new Window { Width = 1200, Height = 900, Content = new YearEndModal { DataContext = YearEnd } };
        window.Show();
        YearEnd.Open();
        window.UpdateLayout();
        Assert.Equal(2025, YearEnd.SelectedYear);
        // The SIN is shown masked, with only its last three digits visible.
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "*** *** 286" && t.IsEffectivelyVisible);
        var ana = YearEnd.EmployeeRows.Single(r => r.EmployeeName == "Ana Lee");
        // Two runs add up to income 2 × 2000 = 4000, CPP 2 × 110.99 = 221.98 and EI 2 × 32.80 =
        // 65.60. Tax is 2 × (176.89 federal + 92.06 provincial) = 537.90.
        Assert.Equal(("$4,000.00", "$221.98", "$65.60", "$537.90"), (ana.Income, ana.CppTotal, ana.EiTotal, ana.Tax));
        // Marc is in Quebec: box 22 holds only the federal tax; the Quebec tax goes on the RL-1.
        var marc = YearEnd.EmployeeRows.Single(r => r.EmployeeName == "Marc Roy");
        // 6000 is 2 × 3000, and 592.60 is 2 × 296.30 federal.
        Assert.Equal(("$6,000.00", "$592.60"), (marc.Income, marc.Tax));
        Assert.Equal("$10,000.00", YearEnd.TotalEmploymentIncome);
        // To the CRA: Ana's CPP x2 443.96 + EI x2.4 157.44 + tax 537.90, Marc's EI x2.4 188.64 + federal 592.60.
        Assert.Equal("$1,920.54", YearEnd.TotalRemittable);
        // To Revenu Quebec: Marc's QPP x2 733.52 + QPIP 29.64 + 41.52 + Quebec tax 703.46.
        Assert.True(YearEnd.RequiresRl1);
        Assert.Equal("$1,508.14", YearEnd.Rl1TotalRemittable);
        Assert.False(YearEnd.HasBlockingIssues);

        // No approved pay runs fall in the year before, so choosing it leaves no rows.
        YearEnd.SelectedYear = 2024;
        Assert.False(YearEnd.HasRows);
    }

    [AvaloniaFact]
    public void Each_required_filing_detail_is_asked_for()
    {
        CompanyWithTwoPayRuns();
        YearEnd.Open();
        (YearEnd.PayrollAccountNumber, YearEnd.ContactName, YearEnd.ContactPhone, YearEnd.ContactEmail, YearEnd.Explanation) = ("", "", "", "", "");
        YearEnd.ExportCommand.Execute(null);
        Assert.True(YearEnd.NeedsCompletion);
        Assert.Equal(("Enter the payroll account number.", "Enter who CRA should contact.", "Enter the contact's phone number.", "Enter the contact's e-mail."),
            (YearEnd.PayrollAccountNumberError, YearEnd.ContactNameError, YearEnd.ContactPhoneError, YearEnd.ContactEmailError));
        (YearEnd.PayrollAccountNumber, YearEnd.ContactPhone, YearEnd.ContactEmail) = ("123456789RC0001", "555 1234", "jo@");
        YearEnd.ExportCommand.Execute(null);
        Assert.Equal(("This is a corporate income tax (RC) account. Use the payroll (RP) account.", "Enter a 10-digit phone number.", "Enter a valid e-mail address."),
            (YearEnd.PayrollAccountNumberError, YearEnd.ContactPhoneError, YearEnd.ContactEmailError));

        FillDetails();
        // An amendment also requires an explanation, so the export is still blocked until
        // Explanation is set.
        YearEnd.IsOriginal = false;
        YearEnd.IsAmendment = true;
        Assert.True(YearEnd.IsAmending);
        YearEnd.ExportCommand.Execute(null);
        Assert.True(YearEnd.NeedsCompletion);
        YearEnd.Explanation = "Bonus left off";
        YearEnd.ExportCommand.Execute(null);
        Assert.False(YearEnd.NeedsCompletion);
        Assert.StartsWith("T4 return for filing saved to ", YearEnd.Status);
    }

    [AvaloniaFact]
    public void Filing_is_refused_with_a_blocking_issue_but_slips_can_be_downloaded()
    {
        CompanyWithTwoPayRuns();
        // Adding 10 to one line's Net breaks the sum that Line set. This gives one blocking issue
        // that stops the T4 export (Status stays null) but not the PDF slips.
        App.CompanyManager.CompanyData!.PayRuns[1].Lines[0].Net += 10;
        YearEnd.Open();
        Assert.Contains("PAY-002 (2025-03-28): Ana Lee's pay does not add up", Assert.Single(YearEnd.BlockingIssues).Message);
        FillDetails();
        YearEnd.ExportCommand.Execute(null);
        Assert.Null(YearEnd.Status);

        YearEnd.ExportPdfCommand.Execute(null);
        // The path is what follows the fixed prefix, and the file must start with the PDF header.
        var pdf = YearEnd.Status!["T4 slips saved to ".Length..];
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
    }

    [AvaloniaFact]
    public void Filing_xml_holds_the_slips_figures_and_the_rl1_worksheet_the_quebec_boxes()
    {
        CompanyWithTwoPayRuns();
        YearEnd.Open();
        FillDetails();
        YearEnd.ExportCommand.Execute(null);
        var xml = XDocument.Load(YearEnd.Status!["T4 return for filing saved to ".Length..]);
        var slips = xml.Descendants("T4Slip").ToList();
        // Slips come in the asserted order, Ontario employee first, with the same figures as the
        // modal's row.
        Assert.Equal(["046454286", "130692544"], slips.Select(s => (string)s.Element("sin")!));
        Assert.Equal(("4000.00", "221.98", "65.60", "537.90"), ((string)slips[0].Descendants("empt_incamt").Single(), (string)slips[0].Descendants("cpp_cntrb_amt").Single(),
            (string)slips[0].Descendants("empe_eip_amt").Single(), (string)slips[0].Descendants("itx_ddct_amt").Single()));
        // The Quebec slip carries QPP 2 × 183.38 = 366.76 and QPIP 2 × 14.82 = 29.64.
        Assert.Equal(("366.76", "29.64"), ((string)slips[1].Descendants("qpp_cntrb_amt").Single(), (string)slips[1].Descendants("prov_pip_amt").Single()));
        Assert.Equal(("123456789RP0001", "2", "10000.00"), ((string)xml.Descendants("T4Summary").Single().Element("bn")!,
            (string)xml.Descendants("slp_cnt").Single(), (string)xml.Descendants("tot_empt_incamt").Single()));

        YearEnd.ExportWorksheetsCommand.Execute(null);
        var rows = File.ReadAllLines(YearEnd.Status!["RL-1 worksheets saved to ".Length..]);
        // The first two lines are headers. The one data row holds income 6000, QPP 366.76, EI 2 ×
        // 39.30 = 78.60, QPIP 29.64 and Quebec tax 2 × 351.73 = 703.46, then 6000 twice more.
        Assert.Equal("Marc Roy,130692544,6000.00,366.76,78.60,29.64,703.46,6000.00,6000.00", Assert.Single(rows.Skip(2)));
    }
}
