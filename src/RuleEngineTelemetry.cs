/*
 * Defines the shared metrics and tracing sources for the rules engine: one Meter and one
 * ActivitySource under the same public name, plus five counters and three histograms created on
 * that Meter. The name constants are public so listeners outside the assembly can subscribe by
 * name, while the instruments are internal, so only this assembly records to them. All of them are
 * created once during static initialization and shared by every caller.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;

namespace LanriNia.RulesEngine;

public static class RuleEngineTelemetry
{
    public const string MeterName = "LanriNia.RulesEngine";
    public const string ActivitySourceName = "LanriNia.RulesEngine";

    /// <summary>
    /// Static field initializers run in declaration order, so Meter must stay above the
    /// instruments; placed below them it would still be null when CreateCounter runs.
    /// </summary>
    internal static readonly Meter Meter = new(MeterName);
    internal static readonly ActivitySource ActivitySource = new(ActivitySourceName);

    internal static readonly Counter<long> CollectionEvaluations =
        Meter.CreateCounter<long>(
            "lanrinia.rulesengine.collection.evaluations",
            unit: "{evaluations}",
            description: "Number of rule collection evaluations recorded through diagnostics.");

    internal static readonly Counter<long> RuleSetEvaluations =
        Meter.CreateCounter<long>(
            "lanrinia.rulesengine.ruleset.evaluations",
            unit: "{evaluations}",
            description: "Number of rule set evaluations recorded through diagnostics.");

    internal static readonly Counter<long> RuleEvaluations =
        Meter.CreateCounter<long>(
            "lanrinia.rulesengine.rule.evaluations",
            unit: "{evaluations}",
            description: "Number of individual rule evaluations recorded through diagnostics.");

    internal static readonly Counter<long> RuleEvaluationFailures =
        Meter.CreateCounter<long>(
            "lanrinia.rulesengine.rule.failures",
            unit: "{failures}",
            description: "Number of individual rule evaluations that completed unsuccessfully.");

    internal static readonly Counter<long> RuleEvaluationExceptions =
        Meter.CreateCounter<long>(
            "lanrinia.rulesengine.rule.exceptions",
            unit: "{exceptions}",
            description: "Number of rule evaluation attempts that threw exceptions.");

    /// <summary>
    /// Durations are doubles in milliseconds, matching the unit string, so a caller must convert
    /// elapsed time to ms before recording it.
    /// </summary>
    internal static readonly Histogram<double> CollectionEvaluationDuration =
        Meter.CreateHistogram<double>(
            "lanrinia.rulesengine.collection.duration",
            unit: "ms",
            description: "Duration of diagnostic rule collection evaluations.");

    internal static readonly Histogram<double> RuleSetEvaluationDuration =
        Meter.CreateHistogram<double>(
            "lanrinia.rulesengine.ruleset.duration",
            unit: "ms",
            description: "Duration of diagnostic rule set evaluations.");

    internal static readonly Histogram<double> RuleEvaluationDuration =
        Meter.CreateHistogram<double>(
            "lanrinia.rulesengine.rule.duration",
            unit: "ms",
            description: "Duration of individual diagnostic rule evaluations.");
}
