using ZentaVia.Core.Data;
using ZentaVia.Core.Models.Transactions;

namespace ZentaVia.Core.Services;

/// <summary>Makes the expenses of recurring schedules that have come due, each waiting for the user to accept or deny it.</summary>
public static class RecurringExpenses
{
    /// <summary>Makes every due date's expense up to <paramref name="today"/> (and the schedule's end); returns those made.</summary>
    public static List<Expense> GenerateDue(CompanyData data, DateTime today)
    {
        var made = new List<Expense>();
        foreach (var schedule in data.RecurringExpenses)
        {
            // MadeCount moves on with every expense made and is kept on the schedule. A later call
            // resumes at the next occurrence and never makes a date twice.
            for (var date = schedule.Occurrence(schedule.MadeCount); date <= today.Date && (schedule.EndDate == null || date <= schedule.EndDate);
                 date = schedule.Occurrence(++schedule.MadeCount))
            {
                // Each made expense gets a new id and the due date, links back to its schedule,
                // and waits for acceptance.
                var expense = schedule.Template.Clone();
                (expense.Id, expense.Date, expense.RecurringScheduleId, expense.IsPendingAcceptance) =
                    (new IdGenerator(data).NextExpenseId(), date, schedule.Id, true);
                data.Expenses.Add(expense);
                made.Add(expense);
            }
        }
        return made;
    }
}
