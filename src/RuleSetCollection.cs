using LanriNia.RulesEngine.Rules;
using JasperFx;
using Marten.Schema;
using Newtonsoft.Json;

namespace LanriNia.RulesEngine;

/// <summary>
/// Represents a named collection of evaluation rules and its associated data.
/// </summary>
public class RuleSetCollection<TIn, TOut> : MartenDBEntity where TOut : IComparable<TOut>
{
    /// <summary>
    /// The name of the collection.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the store identifier.
    /// </summary> 
    [Identity]
    public Guid Id { get; set; }

    /// <summary>
    /// Gets or sets the entity type.
    /// </summary>
    public new EntityType EntityType { get; set; }

    /// <summary>
    /// Gets or sets the collection of rule sets.
    /// </summary>
    public List<RuleSet<TIn, TOut>> RuleSets { get; set; } = new();

    /// <summary>
    /// Gets or sets the collection of rule variables.
    /// </summary>
    public List<RuleVariable> Variables { get; set; } = new();

    /// <summary>
    /// Creates a function that resolves variable values by name for use in rule evaluation.
    /// </summary>
    /// <returns>A function that takes a variable name and returns its value.</returns>
    private Func<string, object?> CreateVariableResolver()
    {
        // Looks up the variable on each call, so value changes made between evaluations are seen.
        // An unknown name resolves to null.
        return (name) =>
        {
            var variable = GetVariable(name);
            return variable?.Value;
        };
    }

    /// <summary>
    /// Evaluates the provided item against all rule sets and returns the result of the first rule set that matches.
    /// </summary>
    /// <param name="item">
    /// The input item to be compared by the matching rules.
    /// </param>
    /// <param name="onlyActive">
    /// A flag indicating whether only active rules should be considered. Defaults to true.
    /// </param>
    /// <returns>
    /// The value of the first matching rule set, or the default value of TOut if no rule set matches.
    /// </returns>
    public TOut? EvaluateFirst(TIn item, bool onlyActive = true)
    {
        return EvaluateFirst(item, null, onlyActive);
    }

    /// <summary>
    /// Evaluates the provided item against all rule sets and returns the result of the first rule set that matches.
    /// </summary>
    /// <param name="item">
    /// The input item to be evaluated.
    /// </param>
    /// <param name="environment">
    /// Optional environment with runtime values that can be referenced by rules using @ArrayName|Value.
    /// </param>
    /// <param name="onlyActive">
    /// A flag indicating whether only active rules should be considered. Defaults to true.
    /// </param>
    /// <returns>
    /// The value of the first matching rule set, or the default value of TOut if no rule set matches.
    /// </returns>
    public TOut? EvaluateFirst(TIn item, RuleEnvironment? environment, bool onlyActive = true)
    {
        // Filtering is deferred, so IsActive is read when the sets are ordered.
        var sets = onlyActive
            ? RuleSets.Where(r => r.IsActive)
            : RuleSets;

        // Priority is the Result value itself: the smallest matching TOut wins. With sets 10 and 5
        // both matching, 5 is returned. Ties keep list order, because OrderBy is stable.
        List<RuleSet<TIn, TOut>> ordered = sets.OrderBy(r => r.Result).ToList();

        var resolver = CreateVariableResolver();
        var env = environment ?? RuleEnvironment.Default;

        foreach (RuleSet<TIn, TOut> ruleSet in ordered)
        {
            if (ruleSet.Evaluate(item, resolver, env))
            {
                return ruleSet.Result!;
            }
        }
        // No match gives default(TOut), which for a value type such as int is 0 and cannot be told
        // apart from a real result of 0.
        return default;
    }

    /// <summary>
    /// Evaluates the provided item against all rule sets and returns the results.
    /// </summary>
    /// <param name="item">
    /// The input item to be compared by the matching rules.
    /// </param>
    /// <param name="onlyActive">
    /// A flag indicating whether only active rules should be considered. Defaults to true.
    /// </param>
    /// <returns>
    /// The results of all matching rule sets, ordered by result.
    /// </returns>
    public IEnumerable<TOut?> EvaluateAll(TIn item, bool onlyActive = true)
    {
        return EvaluateAll(item, null, onlyActive);
    }

    /// <summary>
    /// Evaluates the provided item against all rule sets and returns the results.
    /// </summary>
    /// <param name="item">
    /// The input item to be compared by the matching rules.
    /// </param>
    /// <param name="environment">
    /// Optional environment with runtime values that can be referenced by rules using @ArrayName|Value.
    /// </param>
    /// <param name="onlyActive">
    /// A flag indicating whether only active rules should be considered. Defaults to true.
    /// </param>
    /// <returns>
    /// The results of all matching rule sets, ordered by result.
    /// </returns>
    public IEnumerable<TOut?> EvaluateAll(TIn item, RuleEnvironment? environment, bool onlyActive = true)
    {
        var sets = onlyActive
            ? RuleSets.Where(r => r.IsActive)
            : RuleSets;
        var resolver = CreateVariableResolver();
        var env = environment ?? RuleEnvironment.Default;

        // Lazy: rules run each time the sequence is enumerated, using the variable values current
        // at that moment. Duplicate results are kept.
        return sets
            .Where(rg => rg.Evaluate(item, resolver, env))
            .OrderBy(rg => rg.Result)
            .Select(rg => rg.Result);
    }

    /// <summary>
    /// Adds a rule set with the specified rules and output result.
    /// </summary>
    /// <param name="rules">The list of rules to add to the rule set.</param>
    /// <param name="result">The output result associated with the rule set.</param>
    public void AddRuleSet(List<Rule<TIn>> rules, TOut result)
    {
        RuleSets.Add(new RuleSet<TIn, TOut>()
        {
            Result = result,
            Rules = rules
        });
    }

    /// <summary>
    /// Removes a rule set from the collection.
    /// </summary>
    /// <param name="ruleSet">The rule set to be removed.</param>
    public void RemoveRuleSet(RuleSet<TIn, TOut> ruleSet)
    {
        RuleSets.Remove(ruleSet);
    }

    /// <summary>
    /// Adds a new variable to the collection.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="value">The variable value.</param>
    /// <param name="variableType">The variable type.</param>
    /// <param name="description">Optional description.</param>
    /// <returns>The newly created variable.</returns>
    /// <exception cref="ArgumentException">Thrown if a variable with the same name already exists.</exception>
    public RuleVariable AddVariable(string name, object? value, RuleVariableType variableType, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Variable name cannot be empty", nameof(name));

        // Names are unique case-insensitively, matching the case-insensitive lookup in
        // GetVariable.
        if (Variables.Any(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"A variable with name '{name}' already exists", nameof(name));

        var variable = new RuleVariable
        {
            Name = name,
            Value = value,
            VariableType = variableType,
            Description = description
        };

        Variables.Add(variable);
        return variable;
    }

    /// <summary>
    /// Adds a new variable to the collection with automatic type detection.
    /// </summary>
    /// <typeparam name="TValue">The CLR type of the variable value.</typeparam>
    /// <param name="name">The variable name.</param>
    /// <param name="value">The variable value.</param>
    /// <param name="description">Optional description.</param>
    /// <returns>The newly created variable.</returns>
    public RuleVariable AddVariable<TValue>(string name, TValue value, string? description = null)
    {
        // The variable type comes from the compile-time TValue, not from the runtime type of
        // value.
        var variableType = RuleVariable.GetVariableTypeFromClrType(typeof(TValue));
        return AddVariable(name, value, variableType, description);
    }

    /// <summary>
    /// Gets a variable by name.
    /// </summary>
    /// <param name="name">The variable name to find.</param>
    /// <returns>The variable if found; otherwise, null.</returns>
    public RuleVariable? GetVariable(string name)
    {
        return Variables.FirstOrDefault(v => v.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets a variable by its unique ID.
    /// </summary>
    /// <param name="id">The variable ID to find.</param>
    /// <returns>The variable if found; otherwise, null.</returns>
    public RuleVariable? GetVariable(Guid id)
    {
        return Variables.FirstOrDefault(v => v.Id == id);
    }

    /// <summary>
    /// Updates the value of an existing variable.
    /// </summary>
    /// <param name="name">The variable name.</param>
    /// <param name="newValue">The new value.</param>
    /// <returns>True if the variable was found and updated; otherwise, false.</returns>
    public bool UpdateVariable(string name, object? newValue)
    {
        var variable = GetVariable(name);
        if (variable == null)
            return false;

        variable.Value = newValue;
        return true;
    }

    /// <summary>
    /// Removes a variable from the collection.
    /// </summary>
    /// <param name="name">The variable name to remove.</param>
    /// <returns>True if the variable was found and removed; otherwise, false.</returns>
    public bool RemoveVariable(string name)
    {
        var variable = GetVariable(name);
        if (variable == null)
            return false;

        // Removes only the first match, which is the only one while AddVariable's uniqueness rule
        // holds.
        return Variables.Remove(variable);
    }

    /// <summary>
    /// Gets all variables that are compatible with a specific CLR type.
    /// </summary>
    /// <param name="fieldType">The CLR type to check compatibility against.</param>
    /// <returns>All compatible variables.</returns>
    public IEnumerable<RuleVariable> GetVariablesForType(Type fieldType)
    {
        return Variables.Where(v => v.IsCompatibleWithType(fieldType));
    }

    /// <summary>
    /// Gets all variables of a specific variable type.
    /// </summary>
    /// <param name="variableType">The variable type to filter by.</param>
    /// <returns>All variables of the specified type.</returns>
    public IEnumerable<RuleVariable> GetVariablesByType(RuleVariableType variableType)
    {
        return Variables.Where(v => v.VariableType == variableType);
    }

    /// <summary>
    /// Resolves a variable reference to its actual value.
    /// </summary>
    /// <param name="reference">The variable reference (e.g., "$varName"). Must start with $ symbol.</param>
    /// <returns>The variable's value if found; otherwise, null.</returns>
    public object? ResolveVariableReference(string? reference)
    {
        // Only "$name" forms resolve. A reference of just "$" looks up an empty name.
        if (string.IsNullOrWhiteSpace(reference) || !reference.StartsWith("$"))
            return null;

        var variableName = reference.Substring(1);
        var variable = GetVariable(variableName);
        return variable?.Value;
    }

    /// <summary>
    /// Determines whether a value is a variable reference.
    /// A variable reference starts with the $ symbol.
    /// </summary>
    /// <param name="value">The value to check.</param>
    /// <returns>True if the value looks like a variable reference; otherwise, false.</returns>
    public static bool IsVariableReference(object? value)
    {
        return value is string str && str.StartsWith("$");
    }
}
