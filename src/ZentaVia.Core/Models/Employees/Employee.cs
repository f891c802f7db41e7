namespace ZentaVia.Core.Models.Employees;

public enum PayType { Hourly, Salaried }

public enum EmployeeStatus { Active, Inactive }

/// <summary>Someone the company pays through payroll.</summary>
public class Employee
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>The Social Insurance Number, nine digits.</summary>
    public string Sin { get; set; } = "";

    public string Position { get; set; } = "";

    /// <summary>The province of work (two-letter code), which sets the provincial tax, QPP and QPIP.</summary>
    public string Province { get; set; } = "ON";

    public PayType PayType { get; set; }

    /// <summary>The hourly rate, or the yearly salary.</summary>
    public decimal PayRate { get; set; }

    public EmployeeStatus Status { get; set; }
    /// <summary>
    /// Defaults to the day the object is created.
    /// </summary>
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Only the exact upper-case code "QC" counts; "qc" does not.
    /// </summary>
    public bool IsQuebec => Province == "QC";

    public Employee Clone() => (Employee)MemberwiseClone();
}
