namespace LanriNia.RulesEngine.Rules;

public interface IRule<T>
{
    string? Field { get; set; }
    string? Operator { get; set; }
    object? Value { get; set; }
    List<IRule<T>>? SubRules { get; set; }
    LogicalOperator? LogicOperator { get; set; }
    /// <summary>
    /// When IsComposite is true, SubRules and LogicOperator decide the outcome and Field, Operator
    /// and Value are not used for it.
    /// </summary>
    bool IsComposite { get; }

    /// <summary>
    /// Evaluates the rule against the given item.
    /// </summary>
    /// <param name="item">The item to evaluate</param>
    /// <returns>True if the rule passes, false otherwise</returns>
    bool Evaluate(T item);
}
