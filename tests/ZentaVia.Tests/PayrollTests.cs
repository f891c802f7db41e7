/*
 * Runs Canadian payroll through the shared App.EmployeeModalsViewModel and
 * App.PayRunModalsViewModel and compares the results with deductions worked by hand in the
 * comments. CompanyWithAnaAndMarc adds two employees through the form. RunToReview steps the
 * pay-run wizard with PrimaryCommand from the period step through the amounts step to the review,
 * where the computed lines are read, and one more PrimaryCommand approves the run. The tests cover
 * the review figures for an Ontario hourly and a Quebec salaried employee, approval into expenses
 * with undo, period validation and re-pricing, yearly CPP and EI maximums, and the employee page
 * with SIN checks, deactivation and the record of employment.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Xunit;
using ZentaVia.Core.Models.Employees;
using ZentaVia.Modals;
using ZentaVia.ViewModels;
using ZentaVia.Views;

namespace ZentaVia.Tests;

public class PayrollTests
{
    /// <summary>
    /// The employee form and the pay-run wizard are shared instances on App.
    /// </summary>
    private static EmployeeModalsViewModel Employees => App.EmployeeModalsViewModel;
    private static PayRunModalsViewModel Wizard => App.PayRunModalsViewModel;

    /// <summary>A new company with Ana (Ontario, $25/h) and Marc (Quebec, $78,000/yr), added through the form.</summary>
    private static void CompanyWithAnaAndMarc()
    {
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Maple Shop");
        // The province is an index into Employees.Provinces, and the two SINs are written with a
        // space and with dashes.
        foreach (var (name, sin, province, type, rate) in new[] { ("Ana Lee", "046 454 286", 0, PayType.Hourly, 25m), ("Marc Roy", "130-692-544", 1, PayType.Salaried, 78_000m) })
        {
            Employees.OpenAddModal();
            (Employees.Name, Employees.Sin, Employees.Province, Employees.PayType, Employees.PayRate) =
                (name, sin, Employees.Provinces[province], type, rate);
            Employees.SaveCommand.Execute(null);
        }
    }

    /// <summary>Runs the wizard for a bi-weekly period ending on the pay date, with a bonus for Marc, up to the review.</summary>
    private static void RunToReview(DateTime payDate, decimal marcBonus = 0)
    {
        // The period runs from 13 days before the pay date to the pay date, 14 days in all.
        Wizard.Open();
        (Wizard.PayDate, Wizard.PeriodStart, Wizard.PeriodEnd) = (payDate, payDate.AddDays(-13), payDate);
        // The first primary step moves from the period to the amounts, and the second moves to the
        // review.
        Wizard.PrimaryCommand.Execute(null);
        Assert.True(Wizard.IsAmountsStep);
        // The bonus is set on the amounts step, before the review computes the lines.
        Wizard.AmountRows.Single(r => r.EmployeeName == "Marc Roy").Bonus = marcBonus;
        Wizard.PrimaryCommand.Execute(null);
        Assert.True(Wizard.IsReviewStep);
    }

    [AvaloniaFact]
    public void Pay_run_for_Ontario_and_Quebec_employees_matches_the_hand_worked_figures()
    {
        CompanyWithAnaAndMarc();
        var window = new Window { Width = 1200, Height = 900, Content = new PayRunModals { DataContext = Wizard } };
        window.Show();
        RunToReview(new DateTime(2025, 3, 14), marcBonus: 500);
        // Forcing layout puts the review rows in the visual tree.
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Marc Roy" && t.IsEffectivelyVisible);

        // Ana, Ontario, 26 pays a year, 80 h x $25 = $2,000.
        //   CPP 5.95% x (2,000 - 3,500/26) = 110.99; EI 1.64% x 2,000 = 32.80.
        //   A = 26 x (2,000 - 110.99 x 1/5.95) = 51,515.00.
        //   Federal: 15% x 51,515.00 - 15% x (16,129 + 26 x 110.99 x 4.95/5.95 + 26 x 32.80) - 15% x 1,471 = 4,599.22 / 26 = 176.89.
        //   Ontario: 5.05% x (51,515.00 - 12,747 - 3,253.54) = 1,793.48, no surtax, no reduction, health premium 600 -> 2,393.48 / 26 = 92.06.
        //   Net 2,000 - 110.99 - 32.80 - 176.89 - 92.06 = 1,587.26.
        var ana = Wizard.ReviewRows.Single(r => r.EmployeeName == "Ana Lee").Line;
        Assert.Equal((2000m, 110.99m, 32.80m, 0m, 176.89m, 92.06m, 1587.26m), (ana.Gross, ana.Cpp, ana.Ei, ana.Qpip, ana.FederalTax, ana.ProvincialTax, ana.Net));

        // Marc, Quebec, 26 pays, salary 78,000 / 26 = 3,000 and a 500 bonus.
        //   QPP 6.4% x (3,500 - 134.62) = 215.38 (183.38 on the 3,000); EI 1.31% -> 45.85 (39.30); QPIP 0.494% -> 17.29 (14.82).
        //   Enhanced QPP 215.38 x 1/6.4 = 33.65, of it 4.81 on the bonus; A = 26 x (3,000 - 28.85) = 77,250.02.
        //   Federal on A: 8,606.25 + 20.5% x 19,875.02 = 12,680.63, less 15% x (16,129 + 1,471 + credits capped at the
        //   yearly maximums: QPP 4,339.20 x 5.4/6.4 = 3,661.20, EI 860.67, QPIP 385.32) = 9,304.55, less the 16.5% Quebec
        //   abatement = 7,769.30. With the bonus, A + 495.19 = 77,745.21 -> 7,853.75. 7,769.30/26 + 84.46 = 383.27.
        //   Quebec: (A - 1,420 employment deduction) = 75,830.02 -> 7,455.70 + 19% x 22,575.02 - 14% x 18,571 = 9,145.01;
        //   with the bonus 9,239.10. 9,145.01/26 + 94.09 = 445.82.
        //   Net 3,500 - 215.38 - 45.85 - 17.29 - 383.27 - 445.82 = 2,392.39. Employer: QPP 215.38, EI 1.4 x 45.85 = 64.19, QPIP 24.22.
        var marc = Wizard.ReviewRows.Single(r => r.EmployeeName == "Marc Roy");
        Assert.Equal((3500m, 215.38m, 45.85m, 17.29m, 383.27m, 445.82m, 2392.39m), (marc.Line.Gross, marc.Line.Cpp, marc.Line.Ei, marc.Line.Qpip, marc.Line.FederalTax, marc.Line.ProvincialTax, marc.Line.Net));
        Assert.Equal((215.38m, 64.19m, 24.22m), (marc.Line.EmployerCpp, marc.Line.EmployerEi, marc.Line.EmployerQpip));
        Assert.Equal(("QPP", true, "Quebec tax"), (marc.PensionLabel, marc.HasQpip, marc.ProvincialTaxLabel));
        // The total net is Ana's 1,587.26 plus Marc's 2,392.39.
        Assert.Equal("$3,979.65", Wizard.TotalNetText);
    }

    [AvaloniaFact]
    public void Approve_records_one_expense_per_employee_at_net_pay_and_locks_the_run()
    {
        CompanyWithAnaAndMarc();
        RunToReview(new DateTime(2025, 3, 14));
        // From the review, the primary command approves the run and closes the wizard.
        Wizard.PrimaryCommand.Execute(null);
        var data = App.CompanyManager.CompanyData!;
        var run = Assert.Single(data.PayRuns);
        Assert.True(run.IsApproved);
        Assert.False(Wizard.IsOpen);
        // One expense per line, in the same order, each at that line's net pay and linked through
        // ExpenseId.
        Assert.Equal(run.Lines.Select(l => (l.ExpenseId, l.Net)), data.Expenses.Select(e => ((string?)e.Id, e.Amount)));
        Assert.Contains("Net pay Ana Lee", data.Expenses[0].Description);

        // With the wizard closed, the command adds no second run.
        Wizard.PrimaryCommand.Execute(null);
        Assert.Single(data.PayRuns);
        Assert.Equal(2, data.Expenses.Count);
        // One undo removes the run together with its expenses.
        App.UndoRedoManager.Undo();
        Assert.Empty(data.PayRuns);
        Assert.Empty(data.Expenses);
    }

    [AvaloniaFact]
    public void Period_to_before_period_from_is_refused()
    {
        CompanyWithAnaAndMarc();
        Wizard.Open();
        (Wizard.PeriodStart, Wizard.PeriodEnd) = (new DateTime(2025, 3, 14), new DateTime(2025, 3, 1));
        // A period end before its start keeps the wizard on the period step and shows an error.
        Wizard.PrimaryCommand.Execute(null);
        Assert.True(Wizard.IsPeriodStep);
        Assert.Equal("Period to cannot be before period from.", Wizard.PeriodError);

        // Back from the amounts to another period: the salary follows it; the second half of February is semi-monthly.
        (Wizard.PeriodStart, Wizard.PeriodEnd) = (new DateTime(2025, 3, 1), new DateTime(2025, 3, 14));
        Wizard.PrimaryCommand.Execute(null);
        // SecondaryCommand goes back from the amounts step to the period step.
        Wizard.SecondaryCommand.Execute(null);
        (Wizard.PeriodStart, Wizard.PeriodEnd) = (new DateTime(2025, 2, 16), new DateTime(2025, 2, 28));
        Wizard.PrimaryCommand.Execute(null);
        // The 16 to 28 February period is priced as a semi-monthly pay, so the salary is 78,000 /
        // 24 = 3,250.
        Assert.Equal(78_000m / 24, Wizard.AmountRows.Single(r => r.EmployeeName == "Marc Roy").HoursOrPay);
        Wizard.SecondaryCommand.Execute(null);

        // With no employee selected, the wizard cannot go on.
        foreach (var e in Wizard.Employees)
            e.IsSelected = false;
        Assert.True(Wizard.IsBlocked);
    }

    [AvaloniaFact]
    public void Cpp_and_ei_stop_at_the_yearly_maximum_in_a_later_pay_run()
    {
        CompanyWithAnaAndMarc();
        var data = App.CompanyManager.CompanyData!;
        var ana = data.Employees[0];
        // Earlier approved runs already took 4,000.00 CPP and 1,060.00 EI from Ana in 2025 (maximums 4,034.10 and 1,077.48).
        data.PayRuns.Add(new PayRun
        {
            Id = "PAY-001", IsApproved = true, PayDate = new DateTime(2025, 10, 31), PeriodStart = new DateTime(2025, 10, 18), PeriodEnd = new DateTime(2025, 10, 31),
            Lines = [new PayRunLine { EmployeeId = ana.Id, Gross = 68_000, Cpp = 4_000, Ei = 1_060 }]
        });
        // The earlier approved run in the same year leaves 4,034.10 - 4,000 = 34.10 of CPP and
        // 1,077.48 - 1,060 = 17.48 of EI.
        RunToReview(new DateTime(2025, 11, 14));
        var line = Wizard.ReviewRows.Single(r => r.EmployeeName == "Ana Lee").Line;
        Assert.Equal((34.10m, 17.48m), (line.Cpp, line.Ei));
        Assert.Contains("Ana Lee reaches the CPP maximum for 2025: no more is deducted this year.", Wizard.Warnings);
        Assert.Contains("Ana Lee reaches the EI maximum for 2025: no more is deducted this year.", Wizard.Warnings);
        // Pensionable earnings reach 68,000 + 2,000 = 70,000: below the 71,300 where CPP2 starts.
        Assert.Equal(0m, line.Cpp2);

        // Approving this run adds its deductions to the year, so the next run finds nothing left
        // of either maximum.
        Wizard.PrimaryCommand.Execute(null);
        RunToReview(new DateTime(2025, 11, 28));
        line = Wizard.ReviewRows.Single(r => r.EmployeeName == "Ana Lee").Line;
        // Nothing left of the maximums; CPP2 at 4% x (72,000 - 71,300) = 28.00.
        Assert.Equal((0m, 0m, 28.00m), (line.Cpp, line.Ei, line.Cpp2));
    }

    [AvaloniaFact]
    public void Add_refuses_a_bad_sin_then_deactivate_and_record_of_employment()
    {
        // The company starts without employees, so the page begins empty.
        App.CompanyManager.CreateCompany(Path.Combine(TestApp.NewFolder(), "Shop.zentavia"), "Maple Shop");
        var page = new EmployeesPageViewModel();
        var window = new Window { Width = 1400, Height = 900, Content = new EmployeesPage { DataContext = page } };
        window.Show();
        page.OpenAddModalCommand.Execute(null);
        (Employees.Name, Employees.Sin, Employees.PayRate) = ("Ana Lee", "046 454 287", 25m);
        // The last digit fails the check, so saving is refused.
        Employees.SaveCommand.Execute(null);
        Assert.Equal("A SIN has nine digits and a valid check digit.", Employees.SinError);
        // The error updates as the SIN changes, without saving again.
        Employees.Sin = "";
        Assert.Equal("Enter the employee's SIN.", Employees.SinError);
        Employees.Sin = "046 454 286";
        Employees.SaveCommand.Execute(null);
        Assert.False(Employees.IsModalOpen);
        // The SIN is stored with its separators removed.
        Assert.Equal("046454286", App.CompanyManager.CompanyData!.Employees.Single().Sin);

        // Deactivating sets the end date to today, and with no active employee left the wizard is
        // blocked.
        page.ToggleStatusCommand.Execute(page.Employees.Single());
        Assert.Equal(("Inactive", "Activate"), (page.Employees.Single().Status, page.Employees.Single().StatusToggleTooltip));
        Assert.Equal(DateTime.Today, App.CompanyManager.CompanyData!.Employees.Single().EndDate);
        Wizard.Open();
        Assert.True(Wizard.IsBlocked);

        page.OpenRecordOfEmploymentCommand.Execute(page.Employees.Single());
        Assert.StartsWith("Record of Employment saved to ", page.Status);
        // The saved file's path is the rest of the status message after its fixed prefix, and the
        // file must begin with the PDF header.
        var pdf = page.Status!["Record of Employment saved to ".Length..];
        Assert.StartsWith("%PDF", File.ReadAllText(pdf));
    }
}
