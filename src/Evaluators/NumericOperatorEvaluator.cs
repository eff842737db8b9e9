/*
 * Compares two numbers after converting each to decimal, so an int item can be compared with a
 * double, a decimal or a numeric text rule value. Evaluate normalizes both values through
 * TryNormalizeNumeric and returns false if either fails, then picks the comparison delegate by
 * operator symbol. Null, NaN, infinite or out-of-range inputs therefore make every operator return
 * false rather than throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Handles comparison of numeric values (int, decimal, double).
    /// </summary>
    public class NumericOperatorEvaluator : IOperatorEvaluator
    {
        // Operator mapping for O(1) lookup
        private static readonly Dictionary<string, Func<decimal, decimal, bool>> _operators = new()
        {
            { "==", (itemValue, value) => itemValue == value },
            { "!=", (itemValue, value) => itemValue != value },
            { ">", (itemValue, value) => itemValue > value },
            { "<", (itemValue, value) => itemValue < value },
            { ">=", (itemValue, value) => itemValue >= value },
            { "<=", (itemValue, value) => itemValue <= value }
        };

        /// <summary>
        /// Evaluates a numeric comparison using the given operator.
        /// </summary>
        /// <param name="itemValue">The numeric value being evaluated.</param>
        /// <param name="value">The comparison value.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <returns>True when the comparison succeeds.</returns>
        public bool Evaluate(object itemValue, object value, string operatorType)
        {
            // Both values are converted before the operator is checked, so an unknown operator
            // paired with an unconvertible value returns false instead of throwing.
            if (!TryNormalizeNumeric(itemValue, out var normalizedItemValue) ||
                !TryNormalizeNumeric(value, out var normalizedRuleValue))
            {
                return false;
            }

            // Lookup is by exact, case-sensitive symbol, because the dictionary uses the default
            // string comparer.
            if (_operators.ContainsKey(operatorType))
            {
                // Example: item 5 (int) and rule "5.0" both become 5m, so == is true and > is
                // false.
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

        private static bool TryNormalizeNumeric(object input, out decimal normalizedValue)
        {
            normalizedValue = default;

            // A null input matches no case here and is not IConvertible, so it ends at the final
            // return false.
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
                // Every integer type up to ulong fits in decimal exactly, so these cases never
                // lose precision.
                case long longValue:
                    normalizedValue = longValue;
                    return true;
                case ulong ulongValue:
                    normalizedValue = ulongValue;
                    return true;
                case float floatValue when Math.Abs(floatValue) < (double)decimal.MaxValue:
                    // NaN, infinity and values beyond about 7.9e28 skip these cases and fail the
                    // guarded conversion below.
                    normalizedValue = (decimal)floatValue;
                    return true;
                case double doubleValue when Math.Abs(doubleValue) < (double)decimal.MaxValue:
                    normalizedValue = (decimal)doubleValue;
                    return true;
                case decimal decimalValue:
                    normalizedValue = decimalValue;
                    return true;
                case string text:
                    // Invariant culture is tried first, without group separators, so "1,5" falls
                    // through to the current culture, which may read it as 1.5.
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

                    // Text that neither culture can read, such as an empty string or letters,
                    // returns false here without reaching the IConvertible fallback.
                    return false;
            }

            // Other convertible types fall back to ToDecimal: an enum converts to its underlying
            // number and a bool to 1 or 0, while a char or a DateTime throws InvalidCastException
            // and yields false.
            if (input is IConvertible convertible)
            {
                // Only format, cast and overflow failures are turned into false; any other
                // exception from a custom IConvertible reaches the caller.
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
