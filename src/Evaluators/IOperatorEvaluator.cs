namespace LanriNia.RulesEngine.Evaluators;

public interface IOperatorEvaluator
{
    /// <summary>
    /// The value is the comparison value from the rule. The operator name must be one that
    /// GetAvailableOperators returns.
    /// </summary>
    bool Evaluate(object itemValue, object value, string operatorType);
    
    /// <summary>
    /// Gets an enumerable of all available operators for this evaluator.
    /// </summary>
    IEnumerable<string> GetAvailableOperators();
}

public interface IOperatorEvaluatorNullable : IOperatorEvaluator
{
    /// <summary>
    /// This re-declares the base signature, so one implementation satisfies both interfaces.
    /// </summary>
    bool Evaluate(object itemValue, object value, string operatorType);
}
