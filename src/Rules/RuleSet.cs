namespace LanriNia.RulesEngine.Rules;

/// <summary>
/// Represents a collection of rules that can be evaluated together against an input.
/// </summary>
/// <typeparam name="TIn">The input type for rule evaluation.</typeparam>
/// <typeparam name="TOut">The output type of the rule results.</typeparam>
public class RuleSet<TIn, TOut>
{
    /// <summary>
    /// Gets or sets the unique identifier of the rule set.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets a value indicating whether the rule set is active.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Gets or sets the result value returned when all rules are satisfied.
    /// </summary>
    public TOut? Result { get; set; }

    /// <summary>
    /// Gets or sets the list of rules in the rule set.
    /// </summary>
    public List<Rule<TIn>> Rules { get; set; } = new();

    /// <summary>
    /// Evaluates all rules in the rule set against the specified item.
    /// </summary>
    /// <param name="item">The item to evaluate against.</param>
    /// <returns>True if all rules are satisfied; otherwise, false.</returns>
    public bool Evaluate(TIn item)
    {
        // An empty Rules list makes All return true, so a set with no rules always matches.
        return Rules.All(r => r.Evaluate(item));
    }

    /// <summary>
    /// Evaluates all rules in the rule set against the specified item using a custom variable resolver.
    /// </summary>
    /// <param name="item">The item to evaluate against.</param>
    /// <param name="variableResolver">A function that resolves variable names to their values. Used for variable-based rules and rule chaining.</param>
    /// <returns>True if all rules are satisfied; otherwise, false.</returns>
    public bool Evaluate(TIn item, Func<string, object?> variableResolver)
    {
        return Rules.All(r => r.Evaluate(item, variableResolver));
    }

    /// <summary>
    /// Evaluates all rules in the rule set against the specified item using a custom variable resolver and environment.
    /// </summary>
    /// <param name="item">The item to evaluate against.</param>
    /// <param name="variableResolver">A function that resolves variable names to their values. Used for variable-based rules and rule chaining.</param>
    /// <param name="environment">The environment containing predefined values like CurrentDate, CurrentYear, etc.</param>
    /// <returns>True if all rules are satisfied; otherwise, false.</returns>
    public bool Evaluate(TIn item, Func<string, object?> variableResolver, RuleEnvironment environment)
    {
        return Rules.All(r => r.Evaluate(item, variableResolver, environment));
    }
}
