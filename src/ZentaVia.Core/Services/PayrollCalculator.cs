using ZentaVia.Core.Models.Employees;

namespace ZentaVia.Core.Services;

/// <summary>What an employee's approved pay runs of a year already hold, for the yearly maximums.</summary>
public record PayrollYearToDate(decimal PensionableEarnings, decimal Cpp, decimal Cpp2, decimal Ei, decimal Qpip);

/// <summary>
/// The source deductions of one pay: CPP/QPP (with CPP2), EI, QPIP in Quebec, and federal and provincial income tax,
/// by the CRA's T4127 formulas (claim code 1, no other credits) and, in Quebec, Revenu Québec's TP-1015.F-V.
/// Regular pay is annualized over the pay periods of the year; a bonus is taxed as the difference it makes to the yearly tax.
/// </summary>
public static class PayrollCalculator
{
    /// <summary>Pay periods per year for a period of this length: weekly, bi-weekly, semi-monthly, monthly
    /// (a second half of February, the 16th to the month's end, is semi-monthly).</summary>
    public static int PeriodsPerYear(DateTime start, DateTime end) => ((end.Date - start.Date).Days + 1) switch
    {
        <= 7 => 52,
        <= 14 when !(start.Day == 16 && end.Month == start.Month && end.AddDays(1).Day == 1) => 26,
        <= 16 => 24,
        <= 31 => 12,
        _ => 4
    };

    /// <summary>The employee's figures in the approved pay runs paid in the year, but for the run left out.</summary>
    public static PayrollYearToDate YearToDate(IEnumerable<PayRun> runs, string employeeId, int year, PayRun? except = null)
    {
        // Runs are counted by the year of their pay date. The run being recalculated goes in as
        // except, so it does not count itself.
        var lines = runs.Where(r => r.IsApproved && r.PayDate.Year == year && r != except)
            .SelectMany(r => r.Lines).Where(l => l.EmployeeId == employeeId).ToList();
        return new(lines.Sum(l => l.Gross), lines.Sum(l => l.Cpp), lines.Sum(l => l.Cpp2), lines.Sum(l => l.Ei), lines.Sum(l => l.Qpip));
    }

    /// <summary>Fills the line's gross, deductions, net and employer share from its earnings.</summary>
    public static void Calculate(PayRunLine line, int periods, PayrollRates rates, PayrollYearToDate ytd)
    {
        var quebec = line.Province == "QC";
        decimal p = periods, regular = line.RegularPay + line.VacationPay, bonus = line.Bonus, gross = regular + bonus;
        var pensionRate = quebec ? rates.QppRate : rates.CppRate;

        // CPP/QPP, EI and QPIP on a pay of this size, within what is left of the yearly maximums.
        (decimal Cpp, decimal Ei, decimal Qpip) Contributions(decimal pay) => (
            Cents(Math.Clamp(pensionRate * (pay - rates.BasicExemption / p), 0, (quebec ? rates.MaxQpp : rates.MaxCpp) - ytd.Cpp)),
            Cents(Math.Clamp((quebec ? rates.EiRateQuebec : rates.EiRate) * pay, 0, rates.MaxEi(quebec) - ytd.Ei)),
            quebec ? Cents(Math.Clamp(rates.QpipRate * pay, 0, rates.MaxQpip - ytd.Qpip)) : 0);

        // Regular-only figures feed the annualized credits, while the deductions taken come from
        // the whole gross. On a bi-weekly 2,000, CPP is 0.0595 × (2,000 − 3,500 / 26) = 110.99.
        var onRegular = Contributions(regular);
        var all = Contributions(gross);
        // The band is the slice of this pay between YMPE and YAMPE. With 70,000 earned so far plus
        // 3,000 now, it is 73,000 − 71,300 = 1,700, giving CPP2 of 68.00. Below YMPE the band is
        // negative and clamps to 0.
        var band = Math.Min(ytd.PensionableEarnings + gross, rates.Yampe) - Math.Max(ytd.PensionableEarnings, rates.Ympe);
        var cpp2 = Cents(Math.Clamp(rates.Cpp2Rate * band, 0, rates.MaxCpp2 - ytd.Cpp2));

        // The enhanced part of CPP/QPP is deducted from income (T4127 F5), shared between regular pay and bonus.
        var enhanced = all.Cpp * (1 - (quebec ? rates.QppBaseRate / rates.QppRate : rates.CppBaseRate / rates.CppRate)) + cpp2;
        // The enhanced part is split by share of gross, so the regular part stays in the
        // annualized income.
        var enhancedOnBonus = gross == 0 ? 0 : enhanced * bonus / gross;
        var annual = p * (regular - (enhanced - enhancedOnBonus));
        var (federal, provincial) = YearlyTax(line.Province, quebec, rates, annual, p * regular, p * onRegular.Cpp, p * onRegular.Ei, p * onRegular.Qpip);
        decimal federalTax = federal / p, provincialTax = provincial / p;
        if (bonus > 0)
        {
            // The bonus is added once, not multiplied by periods, and the whole extra yearly tax
            // it causes falls on this pay.
            var (federalWithBonus, provincialWithBonus) = YearlyTax(line.Province, quebec, rates, annual + bonus - enhancedOnBonus, p * regular + bonus,
                p * onRegular.Cpp + all.Cpp - onRegular.Cpp, p * onRegular.Ei + all.Ei - onRegular.Ei, p * onRegular.Qpip + all.Qpip - onRegular.Qpip);
            federalTax += federalWithBonus - federal;
            provincialTax += provincialWithBonus - provincial;
        }

        line.Gross = gross;
        (line.Cpp, line.Cpp2, line.Ei, line.Qpip) = (all.Cpp, cpp2, all.Ei, all.Qpip);
        (line.FederalTax, line.ProvincialTax) = (Cents(federalTax), Cents(provincialTax));
        line.Net = gross - line.Deductions;
        line.EmployerCpp = line.Cpp + line.Cpp2;
        line.EmployerEi = Cents(line.Ei * rates.EiEmployerFactor);
        // The employer's QPIP follows from the employee's by the ratio of the two rates: 10.00
        // becomes 14.01.
        line.EmployerQpip = Cents(line.Qpip * rates.QpipEmployerRate / rates.QpipRate);
    }

    /// <summary>Federal and provincial tax on a yearly taxable income, after the credits for the yearly contributions.</summary>
    private static (decimal Federal, decimal Provincial) YearlyTax(string province, bool quebec, PayrollRates rates, decimal income,
        decimal earnings, decimal cpp, decimal ei, decimal qpip)
    {
        // Credits on the base CPP/QPP part, EI and QPIP, at the lowest rate (T4127 K2, K2P).
        var baseShare = quebec ? rates.QppBaseRate / rates.QppRate : rates.CppBaseRate / rates.CppRate;
        // Contributions are capped at the yearly maximums, and only the base share of CPP/QPP
        // earns the credit.
        var contributions = Math.Min(cpp, quebec ? rates.MaxQpp : rates.MaxCpp) * baseShare + Math.Min(ei, rates.MaxEi(quebec))
                            + (quebec ? Math.Min(qpip, rates.MaxQpip) : 0);

        // The amount falls linearly between federal floors 3 and 4. At 215,648, midway between
        // them, it is 15,333.50.
        var bpa = income <= rates.Federal.Floors[3] ? rates.FederalBpaMax
            : income >= rates.Federal.Floors[4] ? rates.FederalBpaMin
            : rates.FederalBpaMax - (income - rates.Federal.Floors[3]) * (rates.FederalBpaMax - rates.FederalBpaMin) / (rates.Federal.Floors[4] - rates.Federal.Floors[3]);
        var low = rates.Federal.LowestRate;
        // The Canada employment amount is limited to income, and the Max keeps the credits from
        // making tax negative.
        var federal = Math.Max(0, rates.Federal.Tax(income) - low * bpa - low * contributions - Math.Min(low * income, low * rates.CanadaEmploymentAmount));
        if (quebec)
            federal -= rates.QuebecAbatement * federal;

        // A province without a table uses Ontario's, along with its surtax and health premium.
        var table = rates.Provinces.GetValueOrDefault(province) ?? rates.Provinces["ON"];
        if (quebec)
        {
            // TP-1015.F-V: the deduction for employment income, no credit for contributions.
            var taxable = income - Math.Min(0.06m * earnings, rates.QuebecEmploymentDeductionMax);
            return (federal, Math.Max(0, table.Brackets.Tax(taxable) - table.Brackets.LowestRate * table.BasicPersonalAmount));
        }
        var basic = Math.Max(0, table.Brackets.Tax(income) - table.Brackets.LowestRate * (table.BasicPersonalAmount + contributions));
        // BC's reduction of 562 shrinks by 3.56% of income above 25,020 and is gone at 40,806.52.
        var provincial = table.Code switch
        {
            "ON" => OntarioTax(rates, basic, income),
            "BC" => Math.Max(0, basic - Math.Max(0, rates.BcReduction - Math.Max(0, income - rates.BcReductionThreshold) * rates.BcReductionRate)),
            _ => basic
        };
        return (federal, provincial);
    }

    /// <summary>Ontario: surtax (V1), tax reduction (S) and the Ontario Health Premium (V2).</summary>
    private static decimal OntarioTax(PayrollRates rates, decimal basic, decimal income)
    {
        var surtax = 0.20m * Math.Max(0, basic - rates.OntarioSurtax1) + 0.36m * Math.Max(0, basic - rates.OntarioSurtax2);
        // The reduction is twice 294 minus the tax, capped at the tax. A tax of 400 gets 188 off,
        // and a tax of 200 is wiped out.
        var reduction = Math.Max(0, Math.Min(basic + surtax, 2 * rates.OntarioReduction - (basic + surtax)));
        var premium = income switch
        {
            <= 20_000 => 0,
            <= 36_000 => Math.Min(300, 0.06m * (income - 20_000)),
            <= 48_000 => Math.Min(450, 300 + 0.06m * (income - 36_000)),
            <= 72_000 => Math.Min(600, 450 + 0.25m * (income - 48_000)),
            <= 200_000 => Math.Min(750, 600 + 0.25m * (income - 72_000)),
            _ => Math.Min(900, 750 + 0.25m * (income - 200_000))
        };
        return basic + surtax - reduction + premium;
    }

    /// <summary>
    /// Half-cents round away from zero: 0.125 becomes 0.13, and −0.125 becomes −0.13.
    /// </summary>
    private static decimal Cents(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
}
