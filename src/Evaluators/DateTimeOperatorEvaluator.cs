/*
 * Compares an item's date with a rule value by calendar day, after reducing a DateTime, a
 * DateTimeOffset or invariant-parsed text to its date part. Evaluate first normalizes the item.
 * For BETWEEN and NOT BETWEEN it then parses a start|end range; otherwise it normalizes the single
 * rule value and looks up a comparison delegate. A failed conversion gives false, while an unknown
 * operator throws only once both values have converted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Handles comparison of DateTime and DateTimeOffset values.
    /// </summary>
    public class DateTimeOperatorEvaluator : IOperatorEvaluator
    {
        private static readonly Dictionary<string, Func<DateTime, DateTime, bool>> _singleValueOperators = new()
        {
            { "==", (l, r) => l == r },
            { "!=", (l, r) => l != r },
            { ">", (l, r) => l > r },
            { "<", (l, r) => l < r },
            { ">=", (l, r) => l >= r },
            { "<=", (l, r) => l <= r }
        };

        /// <summary>
        /// The advertised operators are the six delegates plus the two range operators, which
        /// Evaluate handles in its own branch, so a new entry here needs matching code in Evaluate.
        /// </summary>
        private static readonly string[] _allOperators =
        [
            "==",
            "!=",
            ">",
            "<",
            ">=",
            "<=",
            "BETWEEN",
            "NOT BETWEEN"
        ];

        /// <summary>
        /// Evaluates a DateTime comparison using date semantics and the given operator.
        /// </summary>
        /// <param name="itemValue">The date value being evaluated.</param>
        /// <param name="value">The comparison value.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <returns>True when the comparison succeeds.</returns>
        public bool Evaluate(object itemValue, object value, string operatorType)
        {
            if (itemValue is null || value is null)
                return false;

            if (!TryNormalizeToDate(itemValue, out var itemDate))
                return false;

            // The range branch runs before the rule value is normalized, because here that value
            // is a start|end string rather than one date.
            if (operatorType == "BETWEEN" || operatorType == "NOT BETWEEN")
            {
                if (!TryParseRange(value, out var startDate, out var endDate))
                    return false;

                // The range is inclusive at both ends and compares by day only, so an item late on
                // the end day is still in range.
                var inRange = itemDate >= startDate && itemDate <= endDate;
                return operatorType == "BETWEEN" ? inRange : !inRange;
            }

            if (!TryNormalizeToDate(value, out var valueDate))
                return false;

            if (_singleValueOperators.TryGetValue(operatorType, out var op))
                return op(itemDate, valueDate);

            throw new ArgumentException("Unsupported operator for DateTime values");
        }

        /// <summary>
        /// Gets the operators supported by this evaluator.
        /// </summary>
        /// <returns>The supported operator symbols.</returns>
        public IEnumerable<string> GetAvailableOperators() => _allOperators;

        private static bool TryNormalizeToDate(object input, out DateTime date)
        {
            date = default;

            try
            {
                switch (input)
                {
                    case DateTime dateTimeValue:
                        date = dateTimeValue.Date;
                        return true;

                    case DateTimeOffset dateTimeOffsetValue:
                        // Takes the clock date at the value's own offset, not its UTC date, so two
                        // offsets describing one instant can fall on different days.
                        date = dateTimeOffsetValue.DateTime.Date;
                        return true;

                    default:
                        // Any other input, including text, is read through ToString with invariant
                        // culture, and the surrounding try catches a ToString that throws.
                        if (DateTime.TryParse(input.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                        {
                            date = parsedDate.Date;
                            return true;
                        }
                        break;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool TryParseRange(object value, out DateTime start, out DateTime end)
        {
            start = default;
            end = default;

            var text = value.ToString();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Exactly one separator is allowed: text with no bar or with two bars gives false, and
            // so does a DateTime rule value, whose text holds no bar.
            var parts = text.Split('|');
            if (parts.Length != 2)
                return false;

            if (!DateTime.TryParse(parts[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedStart))
                return false;

            if (!DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedEnd))
                return false;

            start = parsedStart.Date;
            end = parsedEnd.Date;

            // Reversed ends are swapped, so end|start selects the same days as start|end.
            if (end < start)
            {
                (start, end) = (end, start);
            }

            return true;
        }
    }
}
