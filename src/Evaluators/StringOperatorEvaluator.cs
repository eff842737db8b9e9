/*
 * Compares values as text without regard to case: both sides are lower-cased with invariant rules
 * before the operator runs. A null item value yields false, and an unknown operator throws
 * ArgumentException. For example, "Apple" == "APPLE" is true.
 */
namespace LanriNia.RulesEngine.Evaluators;

public class StringOperatorEvaluator : IOperatorEvaluator
{
    public bool Evaluate(object itemValue, object value, string operatorType)
    {
        if (itemValue == null)
        {
            return false;
        }

        if (_operators.ContainsKey(operatorType))
        {
            return _operators[operatorType](itemValue.ToString().ToLowerInvariant(), value.ToString().ToLowerInvariant());
        }

        throw new ArgumentException($"Unsupported operator for string values");
    }

    public IEnumerable<string> GetAvailableOperators()
    {
        return _operators.Keys;
    }
    
    /// <summary>
    /// "IS IN" and "IS NOT IN" test substring containment of the item within the comparison text.
    /// For example, "b" IS IN "a,b,c" is true because "a,b,c" contains "b". The other operators
    /// treat the item as the containing or prefixed text.
    /// </summary>
    private static readonly Dictionary<string, Func<object, object, bool>> _operators = new()
    {
        { "==", (itemValue, value) => itemValue.ToString() == value.ToString() },
        { "!=", (itemValue, value) => itemValue.ToString() != value.ToString() },
        { "IS IN", (itemValue, value) => value.ToString()!.Contains(itemValue.ToString()!) },
        { "IS NOT IN", (itemValue, value) => !value.ToString()!.Contains(itemValue.ToString()!) },
        { "CONTAINS", (itemValue, value) => itemValue.ToString()!.Contains(value.ToString()!) },
        { "STARTS WITH", (itemValue, value) => itemValue.ToString()!.StartsWith(value.ToString()!) },
        { "NOT STARTS WITH", (itemValue, value) => !itemValue.ToString()!.StartsWith(value.ToString()!) },
        { "ENDS WITH", (itemValue, value) => itemValue.ToString()!.EndsWith(value.ToString()!) },
        { "NOT ENDS WITH", (itemValue, value) => !itemValue.ToString()!.EndsWith(value.ToString()!) }
    };
}
