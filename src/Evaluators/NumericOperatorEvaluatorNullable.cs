/*
 * Compares numbers that may be null, converting each non-null value to decimal and keeping null as
 * null, and adds EXISTS and NOT EXISTS checks on the item. Evaluate converts both values first and
 * returns false if either cannot be converted, then runs the delegate chosen by operator symbol.
 * Equality treats two nulls as equal, the ordering operators are false whenever either side is
 * null, and an unknown operator throws once both values have converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Handles comparison of numeric values (int, decimal, double). Includes EXISTS checks for Nullable
    /// </summary>
    public class NumericOperatorEvaluatorNullable : IOperatorEvaluatorNullable
    {
        // Operator mapping for O(1) lookup
        private static readonly Dictionary<string, Func<decimal?, decimal?, bool>> _operators = new()
        {
            { "==", (itemValue, value) => itemValue == value },
            { "!=", (itemValue, value) => itemValue != value },
            { ">", (itemValue, value) => itemValue > value && itemValue != null && value != null },
            { "<", (itemValue, value) => itemValue < value && itemValue != null && value != null },
            { ">=", (itemValue, value) => itemValue >= value && itemValue != null && value != null },
            { "<=", (itemValue, value) => itemValue <= value && itemValue != null && value != null },
            { "NOT EXISTS", (itemValue, value) => itemValue is null },
            { "EXISTS", (itemValue, value) => itemValue is not null }
        };

        /// <summary>
        /// Evaluates a nullable numeric comparison using the given operator.
        /// </summary>
        /// <param name="itemValue">The numeric value being evaluated.</param>
        /// <param name="value">The comparison value.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <returns>True when the comparison succeeds.</returns>
        public bool Evaluate(object itemValue, object value, string operatorType)
        {
            // EXISTS and NOT EXISTS ignore the rule value, yet it is still converted here, so an
            // unreadable rule value such as "abc" makes even EXISTS return false.
            if (!TryNormalizeNumeric(itemValue, out var normalizedItemValue) ||
                !TryNormalizeNumeric(value, out var normalizedRuleValue))
            {
                return false;
            }

            // Symbols are matched exactly and case-sensitively, so "exists" throws rather than
            // selecting EXISTS.
            if (_operators.ContainsKey(operatorType))
            {
                // Example: item null and rule 5 give false for == and >, and true for != and NOT
                // EXISTS; item 5 and rule null give true for != and EXISTS.
                return _operators[operatorType](normalizedItemValue, normalizedRuleValue);
            }
            else
            {
                throw new ArgumentException("Invalid comparison for numeric value");
            }
        }

        /// <summary>
        /// Gets the operators supported by this evaluator.
        /// </summary>
        /// <returns>The supported operator symbols.</returns>
        public IEnumerable<string> GetAvailableOperators() => _operators.Keys;

        private static bool TryNormalizeNumeric(object? input, out decimal? normalizedValue)
        {
            normalizedValue = default;

            // Unlike the non-nullable evaluator, this one treats null as a successful conversion,
            // which is what lets null values reach the operators.
            if (input is null)
            {
                normalizedValue = null;
                return true;
            }

            switch (input)
            {
                case byte byteValue:
                    normalizedValue = byteValue;
                    return true;
                case sbyte sbyteValue:
                    normalizedValue = sbyteValue;
                    return true;
                case short shortValue:
                    normalizedValue = shortValue;
                    return true;
                case ushort ushortValue:
                    normalizedValue = ushortValue;
                    return true;
                case int intValue:
                    normalizedValue = intValue;
                    return true;
                case uint uintValue:
                    normalizedValue = uintValue;
                    return true;
                // Integer types up to ulong fit in decimal without loss, so these branches never
                // fail.
                case long longValue:
                    normalizedValue = longValue;
                    return true;
                case ulong ulongValue:
                    normalizedValue = ulongValue;
                    return true;
                case float floatValue when Math.Abs(floatValue) < (double)decimal.MaxValue:
                    // A NaN or infinite float or double, or one beyond decimal's range, skips
                    // these casts and fails in the catch blocks below.
                    normalizedValue = (decimal)floatValue;
                    return true;
                case double doubleValue when Math.Abs(doubleValue) < (double)decimal.MaxValue:
                    normalizedValue = (decimal)doubleValue;
                    return true;
                case decimal decimalValue:
                    normalizedValue = decimalValue;
                    return true;
                case string text:
                    // Invariant parsing, without group separators, wins, so "1,000" is left to the
                    // current culture.
                    if (decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariantParsed))
                    {
                        normalizedValue = invariantParsed;
                        return true;
                    }

                    if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var currentParsed))
                    {
                        normalizedValue = currentParsed;
                        return true;
                    }

                    // Unreadable text, even an empty string, fails here rather than counting as
                    // null, so an empty-string item makes NOT EXISTS false as well.
                    return false;
            }

            // Other convertible types use ToDecimal: an enum becomes its underlying number and a
            // bool becomes 1 or 0, while a char or a DateTime throws InvalidCastException and
            // gives false.
            if (input is IConvertible convertible)
            {
                // Only these three exception types become false; any other exception thrown by a
                // custom IConvertible reaches the caller.
                try
                {
                    normalizedValue = convertible.ToDecimal(CultureInfo.InvariantCulture);
                    return true;
                }
                catch (FormatException)
                {
                    return false;
                }
                catch (InvalidCastException)
                {
                    return false;
                }
                catch (OverflowException)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
