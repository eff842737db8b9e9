/*
 * Evaluates rule set collections, single rule sets and single rules against an item, and returns a
 * per-rule trace of expected and actual values and failure reasons instead of a bare boolean.
 * EvaluateCollection and EvaluateRuleSet both call EvaluateRule for each rule. EvaluateRule
 * recurses into composite sub-rules. For a leaf rule, it resolves the comparison value (a literal
 * or a collection variable), then the actual value (an environment value or a reflected property
 * of the item), and then compares them with an evaluator chosen by the actual value's runtime
 * type. Every rule evaluated, including each sub-rule, records its own counters and duration.
 */
using LanriNia.RulesEngine.Evaluators;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Diagnostics;

/// <summary>
/// Top-level result: MatchedResult stays default when no set passes. RuleSetResults holds every
/// evaluated set, not just the matching one.
/// </summary>
public sealed class RuleCollectionEvaluationDetails<TOut> where TOut : IComparable<TOut>
{
    public TOut? MatchedResult { get; init; }
    public List<RuleSetEvaluationDetails<TOut>> RuleSetResults { get; init; } = [];
}

/// <summary>
/// Trace of one rule set. EvaluationOrder is 1-based within the sorted sequence that was evaluated.
/// </summary>
public sealed class RuleSetEvaluationDetails<TOut>
{
    public Guid RuleSetId { get; init; }
    public bool IsActive { get; init; }
    public bool Passed { get; init; }
    public int EvaluationOrder { get; init; }
    public TOut Result { get; init; } = default!;
    public string ResultLabel { get; init; } = string.Empty;
    public List<RuleEvaluationDetails> RuleResults { get; init; } = [];
}

/// <summary>
/// Trace of one rule or composite. Display strings are already formatted for reading, and
/// FailureReason is empty when Passed is true.
/// </summary>
public sealed class RuleEvaluationDetails
{
    public bool Passed { get; init; }
    public bool IsComposite { get; init; }
    public string TargetName { get; init; } = string.Empty;
    public string Operator { get; init; } = string.Empty;
    public string ExpectedDisplay { get; init; } = string.Empty;
    public string ActualDisplay { get; init; } = string.Empty;
    public string FailureReason { get; init; } = string.Empty;
    public List<RuleEvaluationDetails> SubRules { get; init; } = [];
}

public static class RuleDiagnostics
{
    /// <summary>
    /// Evaluates every selected set with no short-circuit, so the trace shows all of them. Sets are
    /// ordered ascending by Result, so when several pass, the one with the smallest Result is
    /// reported as matched. For example, if sets with results 5 and 2 both pass, MatchedResult is
    /// 2.
    /// </summary>
    public static RuleCollectionEvaluationDetails<TOut> EvaluateCollection<TIn, TOut>(
        RuleSetCollection<TIn, TOut> collection,
        TIn item,
        RuleEnvironment? environment = null,
        bool onlyActive = true) where TOut : IComparable<TOut>
    {
        using var activity = RuleEngineTelemetry.ActivitySource.StartActivity("rules.diagnostics.evaluate_collection", System.Diagnostics.ActivityKind.Internal);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // ToList materialises the sorted sequence once, so indexing by i and Count below see the
        // same order.
        var activeSets = (onlyActive ? collection.RuleSets.Where(ruleSet => ruleSet.IsActive) : collection.RuleSets)
            .OrderBy(ruleSet => ruleSet.Result)
            .ToList();

        // Variable lookups go through the collection and yield the variable's Value, or null when
        // the name is unknown.
        var variableResolver = CreateVariableResolver(collection);
        var env = environment ?? RuleEnvironment.Default;
        var ruleSetResults = new List<RuleSetEvaluationDetails<TOut>>();
        TOut? matchedResult = default;
        bool matched = false;

        for (int i = 0; i < activeSets.Count; i++)
        {
            var ruleSet = activeSets[i];
            var ruleResults = ruleSet.Rules
                .Select(rule => EvaluateRule(rule, item, variableResolver, env))
                .ToList();

            // All returns true for an empty rule list, so a set with no rules passes and can
            // become the match.
            bool passed = ruleResults.All(result => result.Passed);
            // The matched flag keeps the first passing set in sorted order; later passing sets are
            // still recorded but do not replace it.
            if (!matched && passed)
            {
                matchedResult = ruleSet.Result;
                matched = true;
            }

            ruleSetResults.Add(new RuleSetEvaluationDetails<TOut>
            {
                RuleSetId = ruleSet.Id,
                IsActive = ruleSet.IsActive,
                Passed = passed,
                EvaluationOrder = i + 1,
                Result = ruleSet.Result,
                ResultLabel = FormatValue(ruleSet.Result),
                RuleResults = ruleResults
            });
        }

        activity?.SetTag("rules.collection.count", activeSets.Count);
        activity?.SetTag("rules.collection.only_active", onlyActive);
        activity?.SetTag("rules.collection.matched", matched);

        var collectionTags = new System.Diagnostics.TagList
        {
            { "rules.collection.only_active", onlyActive },
            { "rules.collection.matched", matched }
        };
        RuleEngineTelemetry.CollectionEvaluations.Add(1, collectionTags);
        // The elapsed time covers sorting and evaluating all sets, including the per-rule
        // telemetry recorded inside.
        RuleEngineTelemetry.CollectionEvaluationDuration.Record(sw.Elapsed.TotalMilliseconds, collectionTags);

        return new RuleCollectionEvaluationDetails<TOut>
        {
            MatchedResult = matchedResult,
            RuleSetResults = ruleSetResults
        };
    }

    /// <summary>
    /// Evaluates a single set outside any collection, so EvaluationOrder is fixed at 1. Without a
    /// variableResolver, any rule that uses a variable fails with the "no resolver" reason instead
    /// of throwing.
    /// </summary>
    public static RuleSetEvaluationDetails<TOut> EvaluateRuleSet<TIn, TOut>(
        RuleSet<TIn, TOut> ruleSet,
        TIn item,
        Func<string, object?>? variableResolver = null,
        RuleEnvironment? environment = null)
    {
        using var activity = RuleEngineTelemetry.ActivitySource.StartActivity("rules.diagnostics.evaluate_ruleset", System.Diagnostics.ActivityKind.Internal);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var env = environment ?? RuleEnvironment.Default;
        var ruleResults = ruleSet.Rules
            .Select(rule => EvaluateRule(rule, item, variableResolver, env))
            .ToList();

        bool passed = ruleResults.All(result => result.Passed);
        activity?.SetTag("ruleset.rule_count", ruleSet.Rules.Count);
        activity?.SetTag("ruleset.passed", passed);

        var ruleSetTags = new System.Diagnostics.TagList
        {
            { "ruleset.passed", passed }
        };
        RuleEngineTelemetry.RuleSetEvaluations.Add(1, ruleSetTags);
        RuleEngineTelemetry.RuleSetEvaluationDuration.Record(sw.Elapsed.TotalMilliseconds, ruleSetTags);

        return new RuleSetEvaluationDetails<TOut>
        {
            RuleSetId = ruleSet.Id,
            IsActive = ruleSet.IsActive,
            Passed = passed,
            EvaluationOrder = 1,
            Result = ruleSet.Result,
            ResultLabel = FormatValue(ruleSet.Result),
            RuleResults = ruleResults
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and the first problem becomes the FailureReason: missing
    /// operator, comparison-value resolution, actual-value resolution, null comparison value, then
    /// null actual value. The expected and actual displays gathered so far are carried into each
    /// failure.
    /// </summary>
    public static RuleEvaluationDetails EvaluateRule<TIn>(
        Rule<TIn> rule,
        TIn item,
        Func<string, object?>? variableResolver = null,
        RuleEnvironment? environment = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var env = environment ?? RuleEnvironment.Default;
        // Composite rules pass the same resolver and environment down, so sub-rules see the same
        // variables as their parent.
        if (rule.IsComposite)
        {
            var subRules = rule.SubRules!
                .Select(subRule => EvaluateRule(subRule, item, variableResolver, env))
                .ToList();

            // An empty composite fails explicitly rather than letting All pass vacuously.
            if (subRules.Count == 0)
            {
                var failure = new RuleEvaluationDetails
                {
                    IsComposite = true,
                    Passed = false,
                    TargetName = rule.LogicOperator?.ToString() ?? "Composite",
                    FailureReason = "Composite rule has no sub-rules.",
                    SubRules = subRules
                };
                RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
                return failure;
            }

            // A missing or unrecognised LogicOperator falls to the default arm, so the composite
            // fails.
            var isCompositeMet = rule.LogicOperator switch
            {
                LogicalOperator.AND => subRules.All(result => result.Passed),
                LogicalOperator.OR => subRules.Any(result => result.Passed),
                _ => false
            };

            // The composite's telemetry duration includes the time spent on all its sub-rules,
            // each of which also recorded its own entry.
            var details = new RuleEvaluationDetails
            {
                IsComposite = true,
                Passed = isCompositeMet,
                TargetName = rule.LogicOperator?.ToString() ?? "Composite",
                FailureReason = isCompositeMet ? string.Empty : $"Composite {rule.LogicOperator} condition was not satisfied.",
                SubRules = subRules
            };
            RecordRuleTelemetry(rule, details.Passed, sw.Elapsed);
            return details;
        }

        if (string.IsNullOrWhiteSpace(rule.Operator))
        {
            var failure = BuildFailure(rule, "Rule has no operator configured.");
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }

        // The comparison value is resolved before the item's field, so a rule with both problems
        // reports the variable problem first.
        var resolvedValue = ResolveComparisonValue(rule, variableResolver, env, out var expectedDisplay, out var resolutionFailureReason);
        if (resolutionFailureReason is not null)
        {
            var failure = BuildFailure(rule, resolutionFailureReason, expectedDisplay);
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }

        var actualValue = ResolveActualValue(rule, item, env, out var actualDisplay, out var fieldFailureReason);
        if (fieldFailureReason is not null)
        {
            var failure = BuildFailure(rule, fieldFailureReason, expectedDisplay, actualDisplay);
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }

        // Reaches here with null only when a non-variable rule has no literal Value; a null
        // variable already returned a reason above.
        if (resolvedValue is null)
        {
            var failure = BuildFailure(rule, "Comparison value resolved to null.", expectedDisplay, actualDisplay);
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }

        if (actualValue is null)
        {
            var failure = BuildFailure(rule, "Resolved field value was null.", expectedDisplay, actualDisplay);
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }

        try
        {
            // The evaluator is picked from the actual value's type, not the comparison value's. A
            // date range arrives as a "start|end" string and must be handled by the evaluator for
            // that type.
            var evaluator = OperatorEvaluatorFactory.GetEvaluator(actualValue.GetType());
            var passed = evaluator.Evaluate(actualValue, resolvedValue, rule.Operator);

            var details = new RuleEvaluationDetails
            {
                IsComposite = false,
                Passed = passed,
                TargetName = GetTargetName(rule),
                Operator = rule.Operator,
                ExpectedDisplay = expectedDisplay,
                ActualDisplay = actualDisplay,
                FailureReason = passed ? string.Empty : "Comparison did not match."
            };
            RecordRuleTelemetry(rule, details.Passed, sw.Elapsed);
            return details;
        }
        catch (Exception ex)
        {
            // This exception counter carries no tags, unlike the per-rule counters recorded just
            // after.
            RuleEngineTelemetry.RuleEvaluationExceptions.Add(1);
            var failure = BuildFailure(rule, $"Rule evaluation failed: {ex.Message}", expectedDisplay, actualDisplay);
            RecordRuleTelemetry(rule, failure.Passed, sw.Elapsed);
            return failure;
        }
    }

    /// <summary>
    /// Every evaluation adds one to RuleEvaluations. Failures also add one to
    /// RuleEvaluationFailures, and both share the same tag set, so pass and fail counts can be
    /// split by rule kind.
    /// </summary>
    private static void RecordRuleTelemetry<TIn>(Rule<TIn> rule, bool passed, TimeSpan duration)
    {
        var tags = new System.Diagnostics.TagList
        {
            { "rule.is_composite", rule.IsComposite },
            { "rule.uses_variable", rule.UsesVariable },
            { "rule.uses_environment", rule.UsesEnvironment },
            { "rule.passed", passed }
        };

        RuleEngineTelemetry.RuleEvaluations.Add(1, tags);
        if (!passed)
        {
            RuleEngineTelemetry.RuleEvaluationFailures.Add(1, tags);
        }

        RuleEngineTelemetry.RuleEvaluationDuration.Record(duration.TotalMilliseconds, tags);
    }

    /// <summary>
    /// Builds a non-composite failure. Displays default to empty strings when the failing step ran
    /// before they were known.
    /// </summary>
    private static RuleEvaluationDetails BuildFailure<TIn>(
        Rule<TIn> rule,
        string failureReason,
        string expectedDisplay = "",
        string actualDisplay = "")
    {
        return new RuleEvaluationDetails
        {
            IsComposite = false,
            Passed = false,
            TargetName = GetTargetName(rule),
            Operator = rule.Operator,
            ExpectedDisplay = expectedDisplay,
            ActualDisplay = actualDisplay,
            FailureReason = failureReason
        };
    }

    /// <summary>
    /// The closure captures the collection, so variable changes made before each lookup are
    /// visible.
    /// </summary>
    private static Func<string, object?> CreateVariableResolver<TIn, TOut>(RuleSetCollection<TIn, TOut> collection) where TOut : IComparable<TOut>
    {
        return name => collection.GetVariable(name)?.Value;
    }

    /// <summary>
    /// Returns the value to compare and always sets expectedDisplay. A non-null failureReason means
    /// the returned value must be ignored. For a variable, the display shows both name and value,
    /// e.g. "$limit -&gt; 10".
    /// </summary>
    private static object? ResolveComparisonValue<TIn>(
        Rule<TIn> rule,
        Func<string, object?>? variableResolver,
        RuleEnvironment environment,
        out string expectedDisplay,
        out string? failureReason)
    {
        failureReason = null;
        object? value;

        if (rule.UsesVariable)
        {
            if (string.IsNullOrWhiteSpace(rule.VariableName))
            {
                expectedDisplay = "(missing variable name)";
                failureReason = "Rule is configured to use a variable, but no variable name was provided.";
                return null;
            }

            if (variableResolver is null)
            {
                expectedDisplay = "$" + rule.VariableName;
                failureReason = $"Variable '{rule.VariableName}' could not be resolved because no resolver was available.";
                return null;
            }

            value = variableResolver(rule.VariableName!);
            expectedDisplay = $"${rule.VariableName} -> {FormatValue(value)}";
            if (value is null)
            {
                failureReason = $"Variable '{rule.VariableName}' resolved to null.";
                return null;
            }
        }
        else
        {
            value = rule.Value;
            expectedDisplay = FormatValue(value);
        }

        // A date range is turned into concrete dates, which may come from variables or the
        // environment, and passed on as one "yyyy-MM-dd|yyyy-MM-dd" string. If either end cannot
        // be resolved, the rule fails.
        if (value is RuleDateRange dateRange)
        {
            var resolvedStart = dateRange.ResolveStartDate(variableResolver, environment);
            var resolvedEnd = dateRange.ResolveEndDate(variableResolver, environment);
            if (!resolvedStart.HasValue || !resolvedEnd.HasValue)
            {
                failureReason = "Date range could not be resolved.";
                expectedDisplay = "Unresolved date range";
                return null;
            }

            expectedDisplay = $"{resolvedStart:yyyy-MM-dd} -> {resolvedEnd:yyyy-MM-dd}";
            return $"{resolvedStart:yyyy-MM-dd}|{resolvedEnd:yyyy-MM-dd}";
        }

        return value;
    }

    /// <summary>
    /// Reads the left-hand value either from the environment or by reflection on the item, and
    /// always sets actualDisplay. A null property value is returned without a reason; the caller
    /// then reports it as a null field.
    /// </summary>
    private static object? ResolveActualValue<TIn>(
        Rule<TIn> rule,
        TIn item,
        RuleEnvironment environment,
        out string actualDisplay,
        out string? failureReason)
    {
        failureReason = null;

        if (rule.UsesEnvironment)
        {
            if (string.IsNullOrWhiteSpace(rule.EnvironmentValueName))
            {
                actualDisplay = "(missing environment value)";
                failureReason = "Rule is configured to use an environment value, but no environment value name was provided.";
                return null;
            }

            var environmentValue = environment.GetValue(rule.EnvironmentValueName);
            actualDisplay = FormatValue(environmentValue);
            if (environmentValue is null)
            {
                failureReason = $"Environment value '{rule.EnvironmentValueName}' could not be resolved.";
                return null;
            }

            return environmentValue;
        }

        if (string.IsNullOrWhiteSpace(rule.Field))
        {
            actualDisplay = "(missing field)";
            failureReason = "Rule does not define a field to evaluate.";
            return null;
        }

        // The property is looked up on the runtime type of the item, so properties of subclasses
        // are found. A null item yields no property and is reported as an unknown field.
        var fieldInfo = item?.GetType().GetProperty(rule.Field!);
        if (fieldInfo is null)
        {
            actualDisplay = "(unknown field)";
            failureReason = $"Field '{rule.Field}' does not exist on {typeof(TIn).Name}.";
            return null;
        }

        var actualValue = fieldInfo.GetValue(item);
        actualDisplay = FormatValue(actualValue);

        return actualValue;
    }

    private static string GetTargetName<TIn>(Rule<TIn> rule)
    {
        if (rule.UsesEnvironment && !string.IsNullOrWhiteSpace(rule.EnvironmentValueName))
        {
            return $"@{rule.EnvironmentValueName}";
        }

        return rule.Field!;
    }

    /// <summary>
    /// DateTime values are shown to the second, DateTimeOffset values add the offset, and date
    /// ranges recurse on their raw start and end values.
    /// </summary>
    private static string FormatValue(object? value)
    {
        return value switch
        {
            null => "(null)",
            DateTime dateTime => dateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss zzz"),
            RuleDateRange rangeValue => FormatValue(rangeValue.StartValue) + " -> " + FormatValue(rangeValue.EndValue),
            _ => value.ToString() ?? string.Empty
        };
    }
}
