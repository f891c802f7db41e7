namespace ZentaVia.Core.Models.Employees;

/// <summary>One payroll: the pay date, the period it pays for, and one line per employee paid.</summary>
public class PayRun
{
    public string Id { get; set; } = "";
    public DateTime PayDate { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }

    /// <summary>Approved runs are locked and count toward the year's maximums and year-end slips.</summary>
    public bool IsApproved { get; set; }

    public List<PayRunLine> Lines { get; set; } = [];
}

/// <summary>What one employee earned in a pay run, what was deducted, and what the employer adds.</summary>
public class PayRunLine
{
    public string EmployeeId { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public string Province { get; set; } = "ON";

    /// <summary>Hours worked (insurable hours).</summary>
    public decimal Hours { get; set; }

    /// <summary>Pay for the hours or the salary of the period.</summary>
    public decimal RegularPay { get; set; }
    public decimal Bonus { get; set; }
    public decimal VacationPay { get; set; }
    /// <summary>
    /// Stored rather than computed, so it must be kept in line with RegularPay, Bonus and
    /// VacationPay by whoever fills the line.
    /// </summary>
    public decimal Gross { get; set; }

    /// <summary>CPP (or QPP in Quebec) base and first additional contribution.</summary>
    public decimal Cpp { get; set; }

    /// <summary>The second additional CPP (or QPP) contribution, on earnings above the yearly maximum.</summary>
    public decimal Cpp2 { get; set; }
    public decimal Ei { get; set; }
    public decimal Qpip { get; set; }
    public decimal FederalTax { get; set; }
    public decimal ProvincialTax { get; set; }
    public decimal Net { get; set; }
    public decimal EmployerCpp { get; set; }
    public decimal EmployerEi { get; set; }
    public decimal EmployerQpip { get; set; }

    /// <summary>The expense recorded at net pay when the run was approved.</summary>
    public string? ExpenseId { get; set; }

    /// <summary>
    /// The employee's withholdings only; the employer share is not included. Example: CPP 100, EI
    /// 30, federal 200 and provincial 100 give 430.
    /// </summary>
    public decimal Deductions => Cpp + Cpp2 + Ei + Qpip + FederalTax + ProvincialTax;
    /// <summary>
    /// Paid by the employer on top of gross; none of it comes off the employee's pay.
    /// </summary>
    public decimal EmployerShare => EmployerCpp + EmployerEi + EmployerQpip;
}
