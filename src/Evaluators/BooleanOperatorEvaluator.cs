using System;
using System.Collections.Generic;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Handles comparison of Boolean values.
    /// </summary>
    public class BooleanOperatorEvaluator : IOperatorEvaluator
    {
        /// <summary>
        /// Only equality operators exist, since ordering of yes/no values has no meaning here.
        /// </summary>
        private static readonly Dictionary<string, Func<bool, bool, bool>> _operators = new()
        {
            { "==", (l, r) => l == r },
            { "!=", (l, r) => l != r }
        };

        /// <summary>
        /// Evaluates a boolean comparison using the given operator.
        /// </summary>
        /// <param name="itemValue">The boolean value being evaluated.</param>
        /// <param name="value">The comparison value.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <returns>True when the comparison succeeds.</returns>
        public bool Evaluate(object itemValue, object value, string operatorType)
        {
            if (itemValue is null || value is null)
                return false;

            if (!TryConvertToBool(itemValue, out bool itemBool))
                return false;

            if (!TryConvertToBool(value, out bool valueBool))
                return false;

            if (_operators.TryGetValue(operatorType, out var op))
                return op(itemBool, valueBool);

            throw new ArgumentException("Unsupported operator for boolean values");
        }

        /// <summary>
        /// Gets the operators supported by this evaluator.
        /// </summary>
        /// <returns>The supported operator symbols.</returns>
        public IEnumerable<string> GetAvailableOperators() => _operators.Keys;

        private static bool TryConvertToBool(object input, out bool result)
        {
            result = false;

            if (input is bool b)
            {
                result = b;
                return true;
            }

            // Strings must be "true" or "false" (case-insensitive); "1" or "yes" fail and make the
            // comparison false.
            if (input is string s)
                return bool.TryParse(s, out result);

            try
            {
                // Any other convertible value counts as true when non-zero, e.g. 2 or -0.5 give
                // true, 0 gives false.
                var numeric = Convert.ToDouble(input);
                result = numeric != 0;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
