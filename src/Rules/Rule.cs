using LanriNia.RulesEngine.Evaluators;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriNia.RulesEngine.Rules
{
    /// <summary>
    /// Represents a rule that can evaluate items based on a property comparison or sub-rules with logic operators.
    /// </summary>
    public class Rule<T>
    {
        /// <summary>
        /// Gets or sets the property name to evaluate.
        /// </summary>
        public string Field { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the comparison operator (e.g., "==", "!=", ">", "<", ">=", "<=").
        /// </summary>
        public string Operator { get; set; } = "==";

        /// <summary>
        /// Gets or sets the value to compare against.
        /// </summary>
        public object? Value { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets a flag indicating whether the <see cref="Value"/> references a rule variable.
        /// </summary>
        public bool UsesVariable { get; set; } = false;

        /// <summary>
        /// Gets or sets the name of the variable referenced by <see cref="Value"/> when <see cref="UsesVariable"/> is true.
        /// </summary>
        public string? VariableName { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the whole rule operates on an environment variable ['@'].
        /// </summary>
        public bool UsesEnvironment { get; set; } = false;

        /// <summary>
        /// Gets or sets the name of the variable in the environment.
        /// </summary>
        public string? EnvironmentValueName { get; set; }

        /// <summary>
        /// Gets or sets the logical operator for composite rules (AND, OR).
        /// When set, this rule acts as a composite containing sub-rules.
        /// </summary>
        public LogicalOperator?  LogicOperator { get; set; }

        /// <summary>
        /// Gets or sets the child rules for composite evaluation.
        /// Only used when LogicOperator is not null.
        /// </summary>
        public List<Rule<T>> SubRules { get; set; } = new();

        /// <summary>
        /// Gets a value indicating whether this rule is a composite (has logic operator).
        /// </summary>
        public bool IsComposite => LogicOperator.HasValue;

        /// <summary>
        /// Evaluates the given item based on the rule criteria.
        /// For composite rules, evaluates sub-rules using the logical operator.
        /// For flat rules, evaluates the field comparison.
        /// </summary>
        /// <param name="item">The item to evaluate.</param>
        /// <returns>True if the item matches the rule; otherwise, false.</returns>
        public bool Evaluate(T item)
        {
            return Evaluate(item, null);
        }

        /// <summary>
        /// Evaluates the given item based on the rule criteria.
        /// Variables in the Value field (prefixed with $) will be resolved using the provided resolver function.
        /// </summary>
        /// <param name="item">The item to evaluate.</param>
        /// <param name="variableResolver">Function to resolve variable values by name (used for variable references).</param>
        /// <returns>True if the item matches the rule; otherwise, false.</returns>
        public bool Evaluate(T item, Func<string, object?>? variableResolver)
        {
            return Evaluate(item, variableResolver, null);
        }

        /// <summary>
        /// Evaluates the given item based on the rule criteria.
        /// Variables in the Value field (prefixed with $) will be resolved using the provided resolver function.
        /// </summary>
        /// <param name="item">The item to evaluate.</param>
        /// <param name="variableResolver">Function to resolve variable values by name.</param>
        /// <param name="environment">The environment containing array values (prefixed with @).</param>
        /// <returns>True if the item matches the rule; otherwise, false.</returns>
        public bool Evaluate(T item, Func<string, object?>? variableResolver, RuleEnvironment? environment)
        {
            if (IsComposite)
            {
                // A composite with no sub-rules never matches, even under AND, where All would
                // otherwise return true.
                if (SubRules.Count < 1) return false;

                // Evaluation short-circuits, so later sub-rules may not run. A logic operator
                // value outside AND and OR throws instead of returning false.
                return LogicOperator switch
                {
                    LogicalOperator.AND => SubRules.All(r => r.Evaluate(item, variableResolver, environment)),
                    LogicalOperator.OR => SubRules.Any(r => r.Evaluate(item, variableResolver, environment)),
                    _ => throw new ArgumentException("Invalid logical operator")
                };
            }

            // Flat rule evaluation
            if (string.IsNullOrWhiteSpace(Operator)) return false;

            // Resolve the value (literal or variable reference)
            var resolvedValue = ResolveValue(variableResolver, environment);

            object? itemValue;
            Type? propertyType = null;

            // When the environment flag is set, the environment value takes the place of the item
            // property as the left operand, and Field is ignored.
            if (UsesEnvironment && !string.IsNullOrWhiteSpace(EnvironmentValueName))
            {
                // An environment rule evaluated without an environment never matches. A missing
                // entry instead gives a null left operand and a null type.
                if (environment == null) return false;
                itemValue = environment.GetValue(EnvironmentValueName);
                // The evaluator is chosen from the runtime type of the environment value, not from
                // a declared type.
                propertyType = itemValue?.GetType();
            }
            else
            {
                if (string.IsNullOrWhiteSpace(Field)) return false;

                // Get property using reflection
                var prop = item?.GetType().GetProperty(Field);
                // Only public instance properties are found, and only by exact case. A misspelled
                // field fails quietly as a non-match.
                if (prop == null) return false;

                // Get the left operand and its type
                itemValue = item?.GetType().GetProperty(Field)?.GetValue(item, null);
                propertyType = item?.GetType().GetProperty(Field)?.PropertyType;
            }

            

            // Create appropriate evaluator and evaluate
            var evaluator = OperatorEvaluatorFactory.GetEvaluator(propertyType);
            // itemValue is the left operand; resolvedValue is the rule's comparison value.
            return evaluator.Evaluate(itemValue, resolvedValue, Operator);
        }

        /// <summary>
        /// Resolves the value to compare against, either literal or from a variable.
        /// </summary>
        /// <param name="variableResolver">Function to resolve variable values.</param>
        /// <returns>The resolved value.</returns>
        private object? ResolveValue(Func<string, object?>? variableResolver, RuleEnvironment? environment)
        {
            // If this rule uses a variable, resolve it
            object? value;
            // A variable rule with no resolver compares against null rather than the literal
            // "$name" placeholder held in Value.
            if (UsesVariable && !string.IsNullOrWhiteSpace(VariableName))
            {
                if (variableResolver == null)
                    return null;

                value = variableResolver(VariableName);
            }
            else
            {
                // Otherwise use the literal value
                value = Value;
            }

            // Check if the value is a RuleDateRange and resolve it
            if (value is RuleDateRange dateRange)
            {
                var startDate = dateRange.ResolveStartDate(variableResolver, environment);
                var endDate = dateRange.ResolveEndDate(variableResolver, environment);

                // If either end cannot be resolved, the comparison value becomes null instead of
                // an open-ended range.
                if (!startDate.HasValue || !endDate.HasValue)
                    return null;

                // Evaluators receive the range as text, for example "2024-01-01|2024-12-31". Times
                // are dropped because both ends were already cut to dates.
                return $"{startDate.Value:yyyy-MM-dd}|{endDate.Value:yyyy-MM-dd}";
            }

            return value;
        }

        /// <summary>
        /// Creates a rule that compares a field against a variable reference.
        /// </summary>
        /// <param name="field">The property name to evaluate.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <param name="variableName">The name of the variable to compare against.</param>
        /// <returns>A new rule that uses a variable.</returns>
        public static Rule<T> CreateWithVariable(string field, string operatorType, string variableName)
        {
            // Value is set to "$name" only for display and storage. Evaluation reads VariableName.
            return new Rule<T>
            {
                Field = field,
                Operator = operatorType,
                UsesVariable = true,
                VariableName = variableName,
                Value = "$" + variableName
            };
        }

        /// <summary>
        /// Creates a rule that compares an environment variable against a specific value.
        /// </summary>
        /// <param name="environmentValueName">The environment variable name to evaluate (without @ prefix).</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <param name="comparisonValue">The value to compare against.</param>
        /// <returns>A new rule that uses an environment variable.</returns>
        public static Rule<T> CreateWithEnvironment(string environmentValueName, string operatorType, object? comparisonValue)
        {
            // Field gets an "@name" marker for display only. Evaluation uses EnvironmentValueName.
            return new Rule<T>
            {
                UsesEnvironment = true,
                EnvironmentValueName = environmentValueName,
                Operator = operatorType,
                Value = comparisonValue,
                Field = "@" + environmentValueName
            };
        }

        /// <summary>
        /// Creates a rule that compares an environment variable against a variable reference.
        /// </summary>
        /// <param name="environmentValueName">The environment variable name to evaluate (without @ prefix).</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <param name="variableName">The name of the variable to compare against.</param>
        /// <returns>A new rule that uses an environment variable and a variable.</returns>
        public static Rule<T> CreateWithEnvironmentAndVariable(string environmentValueName, string operatorType, string variableName)
        {
            return new Rule<T>
            {
                UsesEnvironment = true,
                EnvironmentValueName = environmentValueName,
                Operator = operatorType,
                UsesVariable = true,
                VariableName = variableName,
                Value = "$" + variableName,
                Field = "@" + environmentValueName
            };
        }

        /// <summary>
        /// Creates a rule that compares a field against a date range.
        /// </summary>
        /// <param name="field">The property name to evaluate.</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <param name="dateRange">The date range to use.</param>
        /// <returns>A new rule that uses a date range.</returns>
        public static Rule<T> CreateWithDateRange(string field, string operatorType, RuleDateRange dateRange)
        {
            return new Rule<T>
            {
                Field = field,
                Operator = operatorType,
                Value = dateRange,
            };
        }

        /// <summary>
        /// Creates an environment rule that compares against a date range.
        /// </summary>
        /// <param name="environmentValueName">The environment variable name to evaluate (without @ prefix).</param>
        /// <param name="operatorType">The comparison operator.</param>
        /// <param name="dateRange">The date range to use.</param>
        /// <returns>A new rule that uses an environment variable and a date range.</returns>
        public static Rule<T> CreateEnvironmentWithDateRange(string environmentValueName, string operatorType, RuleDateRange dateRange)
        {
            return new Rule<T>
            {
                UsesEnvironment = true,
                EnvironmentValueName = environmentValueName,
                Operator = operatorType,
                Value = dateRange,
                Field = "@" + environmentValueName
            };
        }

        public override string ToString()
        {
            if (IsComposite)
            {
                var subRulesStr = string.Join($" {LogicOperator} ", SubRules.Select(r => r.ToString()));
                return $"({subRulesStr})";
            }

            var fieldDesc = UsesEnvironment ? "@" + EnvironmentValueName : Field;
            // The date range is checked first, so it shows its own description even when a
            // variable is also set.
            var valueDesc = Value is RuleDateRange dr ? dr.ToString()
                : UsesVariable ? "$" + VariableName
                : Value?.ToString();

            return $"{fieldDesc} {Operator} {valueDesc}";
        }
    }
}
