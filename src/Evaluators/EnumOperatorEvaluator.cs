using System;
using System.Collections.Generic;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Handles comparison of enum values with flexible type conversion (int/enum/string).
    /// </summary>
    public class EnumOperatorEvaluator : IOperatorEvaluator
    {
        private static readonly Dictionary<string, Func<object, object, bool>> _operators = new()
        {
            { "==", (itemValue, value) => AreEqual(itemValue, value) },
            { "!=", (itemValue, value) => !AreEqual(itemValue, value) }
        };

        /// <summary>
        /// Evaluates an enum comparison, normalizing enum, string, and integer representations where possible.
        /// </summary>
        /// <param name="itemValue">The enum value being evaluated.</param>
        /// <param name="value">The comparison value.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <returns>True when the comparison succeeds.</returns>
        public bool Evaluate(object itemValue, object value, string operatorType)
        {
            // A null rule value is allowed and only matches a null item, which this check rules
            // out.
            if (itemValue is null)
                return false;

            if (_operators.TryGetValue(operatorType, out var op))
                return op(itemValue, value);

            throw new ArgumentException("Unsupported operator for enum values");
        }

        private static bool AreEqual(object itemValue, object value)
        {
            if (itemValue is null || value is null)
                return itemValue == value;

            // Same-type values go straight to Equals; the steps below only run for mixed
            // representations.
            if (itemValue.GetType() == value.GetType())
                return itemValue.Equals(value);

            var itemString = itemValue.ToString();
            var valueString = value.ToString();
            // Text match is case-insensitive, so an enum value Red matches "red".
            if (string.Equals(itemString, valueString, StringComparison.OrdinalIgnoreCase))
                return true;

            if (itemValue.GetType().IsEnum && value is string valueStr)
            {
                try
                {
                    // Parsing also accepts numeric strings, so "2" matches the member with value
                    // 2.
                    var parsedValue = Enum.Parse(itemValue.GetType(), valueStr, true);
                    return itemValue.Equals(parsedValue);
                }
                catch
                {
                }
            }

            try
            {
                // Last resort compares as integers, e.g. an enum with value 3 against the int 3.
                var itemNumeric = Convert.ToInt64(itemValue);
                var valueNumeric = Convert.ToInt64(value);
                return itemNumeric == valueNumeric;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the operators supported by this evaluator.
        /// </summary>
        /// <returns>The supported operator symbols.</returns>
        public IEnumerable<string> GetAvailableOperators() => _operators.Keys;
    }
}
