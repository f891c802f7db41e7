using ZentaVia.Core.Models;

namespace ZentaVia.Services;

/// <summary>
/// The open company's category rules: a new expense whose payee or description holds a rule's pattern (any case)
/// gets that rule's category; the first matching rule wins. Rules are kept in the company data.
/// </summary>
public class AutomationRuleService
{
    public static AutomationRuleService Instance { get; } = new();

    private bool _dirty;

    /// <summary>
    /// Empty when no company is open.
    /// </summary>
    public IReadOnlyList<CategoryRule> Rules => App.CompanyManager.CompanyData?.CategoryRules ?? [];

    /// <summary>The category the rules give to an expense with these texts (payee, description), or null.</summary>
    public string? CategoryFor(params string?[] texts) =>
        Rules.FirstOrDefault(rule => texts.Any(text => text?.Contains(rule.Pattern, StringComparison.OrdinalIgnoreCase) == true))?.Category;

    /// <summary>Replaces the rules; <see cref="FlushAsync"/> saves them.</summary>
    public void SetRules(IEnumerable<CategoryRule> rules)
    {
        var data = App.CompanyManager.CompanyData;
        // With no company open, or with the same rules in the same order, nothing changes and
        // nothing is marked dirty.
        if (data == null || data.CategoryRules.SequenceEqual(rules))
            return;
        data.CategoryRules = rules.ToList();
        _dirty = true;
    }

    /// <summary>Saves changed rules to the company file; nothing to do when none changed.</summary>
    public Task FlushAsync()
    {
        if (_dirty && App.CompanyManager.CompanyData is { } data)
        {
            // The flag is cleared first. The save itself comes from marking the company data
            // modified.
            _dirty = false;
            data.MarkAsModified();
        }
        return Task.CompletedTask;
    }
}
