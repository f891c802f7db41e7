namespace ZentaVia.Core.Services;

/// <summary>A progressive tax table: bracket floors and their rates.</summary>
public record TaxBrackets(decimal[] Floors, decimal[] Rates)
{
    /// <summary>The tax on a yearly income, before credits.</summary>
    public decimal Tax(decimal income)
    {
        // Each bracket taxes the slice from its floor up to the next floor. Federal tax on 60,000
        // is 57,375 × 0.15 + 2,625 × 0.205 = 9,144.375. Income of zero or less gives 0.
        decimal tax = 0;
        for (var i = 0; i < Floors.Length; i++)
        {
            // The last bracket has no top.
            var top = i + 1 < Floors.Length ? Floors[i + 1] : decimal.MaxValue;
            if (income > Floors[i])
                tax += (Math.Min(income, top) - Floors[i]) * Rates[i];
        }
        return tax;
    }

    /// <summary>
    /// This assumes the first bracket's rate is the lowest, since YearlyTax prices every credit at
    /// it.
    /// </summary>
    public decimal LowestRate => Rates[0];
}

/// <summary>One province's income tax for payroll: its brackets and basic personal amount.</summary>
public record ProvincialTax(string Code, string Name, TaxBrackets Brackets, decimal BasicPersonalAmount);

/// <summary>
/// The payroll rates of one year. 2025 is shipped, from the CRA's "Payroll Deductions Formulas" (T4127, 120th edition,
/// effective January 1, 2025) and Revenu Québec's "Formulas for calculating source deductions" (TP-1015.F-V, 2025):
/// CPP/QPP, EI, QPIP, federal tax, and the provincial taxes of Ontario, Quebec, British Columbia and Alberta.
/// </summary>
public class PayrollRates
{
    public int Year { get; init; }

    // CPP (outside Quebec) and QPP: yearly maximum pensionable earnings, basic exemption, rates.
    public decimal Ympe { get; init; }
    /// <summary>
    /// This is the top of the CPP2 band, which is charged on earnings between Ympe and this value.
    /// </summary>
    public decimal Yampe { get; init; }
    public decimal BasicExemption { get; init; }
    public decimal CppRate { get; init; }
    public decimal QppRate { get; init; }
    /// <summary>The base rate: the part of the contribution that earns the tax credit (the rest is deducted from income).</summary>
    public decimal CppBaseRate { get; init; }
    public decimal QppBaseRate { get; init; }
    public decimal Cpp2Rate { get; init; }

    // EI: maximum insurable earnings and employee rates; the employer pays 1.4 times.
    public decimal EiMaxInsurable { get; init; }
    public decimal EiRate { get; init; }
    public decimal EiRateQuebec { get; init; }
    public decimal EiEmployerFactor { get; init; }

    // QPIP (Quebec parental insurance).
    public decimal QpipMaxInsurable { get; init; }
    public decimal QpipRate { get; init; }
    public decimal QpipEmployerRate { get; init; }

    // Federal tax.
    public TaxBrackets Federal { get; init; } = null!;
    /// <summary>
    /// YearlyTax phases the basic personal amount from max down to min between Federal floors 3 and
    /// 4.
    /// </summary>
    public decimal FederalBpaMax { get; init; }
    public decimal FederalBpaMin { get; init; }
    public decimal CanadaEmploymentAmount { get; init; }
    /// <summary>
    /// A fraction taken off federal tax in Quebec: 0.165 lowers 1,000 to 835.
    /// </summary>
    public decimal QuebecAbatement { get; init; }

    // Ontario surtax, tax reduction; British Columbia tax reduction.
    public decimal OntarioSurtax1 { get; init; }
    /// <summary>
    /// These thresholds apply to the basic Ontario tax, not to income.
    /// </summary>
    public decimal OntarioSurtax2 { get; init; }
    public decimal OntarioReduction { get; init; }
    public decimal BcReduction { get; init; }
    public decimal BcReductionThreshold { get; init; }
    public decimal BcReductionRate { get; init; }

    // Quebec: deduction for employment income (6%, capped).
    public decimal QuebecEmploymentDeductionMax { get; init; }

    /// <summary>
    /// Must hold "ON", because YearlyTax falls back to it for any code not listed.
    /// </summary>
    public Dictionary<string, ProvincialTax> Provinces { get; init; } = [];

    /// <summary>
    /// For 2025: (71,300 − 3,500) × 0.0595 = 4,034.10. QPP comes to 4,339.20 and CPP2 to 9,900 ×
    /// 0.04 = 396.00.
    /// </summary>
    public decimal MaxCpp => (Ympe - BasicExemption) * CppRate;
    public decimal MaxQpp => (Ympe - BasicExemption) * QppRate;
    public decimal MaxCpp2 => (Yampe - Ympe) * Cpp2Rate;
    /// <summary>
    /// For 2025: 1,077.48 outside Quebec and 860.67 in it, with QPIP at 484.12.
    /// </summary>
    public decimal MaxEi(bool quebec) => Math.Round(EiMaxInsurable * (quebec ? EiRateQuebec : EiRate), 2);
    public decimal MaxQpip => Math.Round(QpipMaxInsurable * QpipRate, 2);

    /// <summary>
    /// Federal needs at least five floors for the basic personal amount phase-out in YearlyTax.
    /// </summary>
    public static readonly PayrollRates Y2025 = new()
    {
        Year = 2025,
        Ympe = 71_300m, Yampe = 81_200m, BasicExemption = 3_500m,
        CppRate = 0.0595m, CppBaseRate = 0.0495m, QppRate = 0.064m, QppBaseRate = 0.054m, Cpp2Rate = 0.04m,
        EiMaxInsurable = 65_700m, EiRate = 0.0164m, EiRateQuebec = 0.0131m, EiEmployerFactor = 1.4m,
        QpipMaxInsurable = 98_000m, QpipRate = 0.00494m, QpipEmployerRate = 0.00692m,
        Federal = new([0, 57_375m, 114_750m, 177_882m, 253_414m], [0.15m, 0.205m, 0.26m, 0.29m, 0.33m]),
        FederalBpaMax = 16_129m, FederalBpaMin = 14_538m, CanadaEmploymentAmount = 1_471m, QuebecAbatement = 0.165m,
        OntarioSurtax1 = 5_710m, OntarioSurtax2 = 7_307m, OntarioReduction = 294m,
        BcReduction = 562m, BcReductionThreshold = 25_020m, BcReductionRate = 0.0356m,
        QuebecEmploymentDeductionMax = 1_420m,
        Provinces = new()
        {
            ["ON"] = new("ON", "Ontario", new([0, 52_886m, 105_775m, 150_000m, 220_000m], [0.0505m, 0.0915m, 0.1116m, 0.1216m, 0.1316m]), 12_747m),
            ["QC"] = new("QC", "Quebec", new([0, 53_255m, 106_495m, 129_590m], [0.14m, 0.19m, 0.24m, 0.2575m]), 18_571m),
            ["BC"] = new("BC", "British Columbia", new([0, 49_279m, 98_560m, 113_158m, 137_407m, 186_306m, 259_829m],
                [0.0506m, 0.077m, 0.105m, 0.1229m, 0.147m, 0.168m, 0.205m]), 12_932m),
            ["AB"] = new("AB", "Alberta", new([0, 151_234m, 181_481m, 241_974m, 362_961m], [0.10m, 0.12m, 0.13m, 0.14m, 0.15m]), 22_323m),
        }
    };

    /// <summary>The rates of a year; a year not shipped takes the nearest shipped one.</summary>
    public static PayrollRates For(int year) => Y2025;
}
