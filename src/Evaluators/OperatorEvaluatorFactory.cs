using FastExpressionCompiler;
using System;
using System.Collections.Generic;

namespace LanriNia.RulesEngine.Evaluators
{
    /// <summary>
    /// Implementation of the operator evaluator factory.
    /// </summary>
    public class OperatorEvaluatorFactory
    {
        /// <summary>
        /// Evaluators are shared instances, so they must stay stateless.
        /// </summary>
        private static readonly Dictionary<Type, IOperatorEvaluator> _evaluators = new()
        {
            { typeof(int), new NumericOperatorEvaluator() },
            { typeof(double), new NumericOperatorEvaluator() },
            { typeof(decimal), new NumericOperatorEvaluator() },
            { typeof(string), new StringOperatorEvaluator() },
            { typeof(DateTime), new DateTimeOperatorEvaluator() },
            { typeof(DateTimeOffset), new DateTimeOperatorEvaluator() },
            { typeof(bool), new BooleanOperatorEvaluator() }
        };

        /// <summary>
        /// Only these numeric types get EXISTS support; other nullable types fall back to their
        /// plain evaluator.
        /// </summary>
        private static readonly Dictionary<Type, IOperatorEvaluatorNullable> _nullableEvaluators = new()
        {
            { typeof(int), new NumericOperatorEvaluatorNullable() },
            { typeof(double), new NumericOperatorEvaluatorNullable() },
            { typeof(decimal), new NumericOperatorEvaluatorNullable() },
        };

        /// <summary>
        /// Gets the operator evaluator for a value type.
        /// </summary>
        /// <param name="valueType">The value type being evaluated.</param>
        /// <returns>The evaluator that can handle the type.</returns>
        public static IOperatorEvaluator GetEvaluator(Type valueType)
        {
            // Check if the value type is nullable
            var isNullable = valueType.IsNullable();

            // Get the underlying type (works for both nullable and non-nullable types)
            valueType = Nullable.GetUnderlyingType(valueType) ?? valueType;

            // If nullable and we have a nullable evaluator, use it
            if (isNullable && _nullableEvaluators.ContainsKey(valueType))
            {
                // Nullable numerics take this path, so int? gets EXISTS while int does not.
                return _nullableEvaluators[valueType];
            }

            // Otherwise use the regular evaluator for the underlying type
            if (_evaluators.ContainsKey(valueType))
            {
                // For a nullable type without its own evaluator, such as DateTime?, the underlying
                // type's evaluator is used.
                return _evaluators[valueType];
            }

            // Check if it's an enum type
            if (valueType.IsEnum)
            {
                // A new instance is created on each call; this is harmless since the evaluator
                // holds no state.
                return new EnumOperatorEvaluator();
            }

            // Types such as long or float are not registered and end up here, even though the
            // numeric evaluators can convert them.
            throw new ArgumentException($"Unsupported type");
        }

        /// <summary>
        /// Gets the operators supported for a value type.
        /// </summary>
        /// <param name="valueType">The value type being evaluated.</param>
        /// <returns>The operator symbols supported for the type.</returns>
        public static IEnumerable<string> GetAvailableOperatorsForType(Type valueType)
        {
            // Throws for unsupported types rather than returning an empty list.
            var evaluator = GetEvaluator(valueType);
            return evaluator.GetAvailableOperators();
        }
    }
}
