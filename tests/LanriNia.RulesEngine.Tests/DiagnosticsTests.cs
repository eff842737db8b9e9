/*
 * Runs the diagnostics API over a four-set collection and over standalone rules, checking each
 * set's and rule's explanation. It then checks the metrics and activities published under the
 * engine's meter and activity source. Listeners are attached before any evaluation, and the meter
 * listener is disposed before the sums are read.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using LanriNia.RulesEngine.Diagnostics;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Tests;

public class DiagnosticsTests
{
    private static Rule<Person> Rule(string field, string op, object? value) => new() { Field = field, Operator = op, Value = value };

    [Fact]
    public void Diagnostics_explain_each_set_and_rule_and_publish_telemetry()
    {
        var measurements = new ConcurrentQueue<(string Name, double Value)>();
        using var meterListener = new MeterListener
        {
            InstrumentPublished = (instrument, listener) =>
            {
                // Only the engine's meter is enabled, so other meters' measurements stay out of
                // the sums.
                if (instrument.Meter.Name == RuleEngineTelemetry.MeterName) listener.EnableMeasurementEvents(instrument);
            },
        };
        // Callbacks for both long and double keep every instrument's measurements, whichever of
        // the two it publishes.
        meterListener.SetMeasurementEventCallback<long>((instrument, value, _, _) => measurements.Enqueue((instrument.Name, value)));
        meterListener.SetMeasurementEventCallback<double>((instrument, value, _, _) => measurements.Enqueue((instrument.Name, value)));
        meterListener.Start();
        var activities = new ConcurrentQueue<Activity>();
        // AllData sampling makes the source create activities and record their tags; without it,
        // there would be no activities to read at the end.
        using var activityListener = new ActivityListener
        {
            ShouldListenTo = source => source.Name == RuleEngineTelemetry.ActivitySourceName,
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = activities.Enqueue,
        };
        ActivitySource.AddActivityListener(activityListener);

        var collection = new RuleSetCollection<Person, int>();
        collection.AddVariable("minAge", 18);
        collection.AddRuleSet([Rule<Person>.CreateWithVariable("Age", ">=", "minAge"), Rule("Name", "==", "Bob")], 2);
        collection.AddRuleSet([new Rule<Person> { LogicOperator = LogicalOperator.OR, SubRules = [Rule("Tier", "==", "Silver"), Rule("Missing", "==", 1)] }], 1);
        collection.AddRuleSet([Rule<Person>.CreateWithEnvironment("Region", "==", "EU")], 3);
        collection.AddRuleSet([], 4);
        var environment = new RuleEnvironment();
        environment.Register("Region", "EU");
        var anna = new Person { Name = "Anna", Age = 30, Tier = Tier.Gold };

        var details = RuleDiagnostics.EvaluateCollection(collection, anna, environment);

        // Sets run in ascending result order. Set 1 fails (Gold is not Silver, and Missing is no
        // field), 2 fails on Name, 3 passes, and 4 passes because a set with no rules passes. So 3
        // is the smallest pass, yet set 4 is still explained.
        Assert.Equal(3, details.MatchedResult);
        Assert.Equal([(1, "1", false), (2, "2", false), (3, "3", true), (4, "4", true)],
            details.RuleSetResults.Select(set => (set.EvaluationOrder, set.ResultLabel, set.Passed)));
        // RuleSetResults follow result order, while collection.RuleSets keeps insertion order, as
        // the standalone call below shows.
        var composite = details.RuleSetResults[0].RuleResults.Single();
        Assert.True(composite.IsComposite);
        Assert.Equal("Composite OR condition was not satisfied.", composite.FailureReason);
        Assert.Equal("Field 'Missing' does not exist on Person.", composite.SubRules[1].FailureReason);
        Assert.Equal(("Gold", "Silver", "Comparison did not match."),
            (composite.SubRules[0].ActualDisplay, composite.SubRules[0].ExpectedDisplay, composite.SubRules[0].FailureReason));
        var (age, name) = (details.RuleSetResults[1].RuleResults[0], details.RuleSetResults[1].RuleResults[1]);
        Assert.Equal((true, "Age", ">=", "$minAge -> 18", "30", ""), (age.Passed, age.TargetName, age.Operator, age.ExpectedDisplay, age.ActualDisplay, age.FailureReason));
        Assert.Equal((false, "Bob", "Anna"), (name.Passed, name.ExpectedDisplay, name.ActualDisplay));
        Assert.Equal(("@Region", "EU"), (details.RuleSetResults[2].RuleResults[0].TargetName, details.RuleSetResults[2].RuleResults[0].ActualDisplay));
        // Without Region registered, set 3 fails and the empty set 4 matches.
        Assert.Equal(4, RuleDiagnostics.EvaluateCollection(collection, anna, new RuleEnvironment()).MatchedResult);

        // Outside a collection there is no variable resolver, so the $minAge rule fails with a
        // reason instead of throwing.
        var standalone = RuleDiagnostics.EvaluateRuleSet(collection.RuleSets[0], anna);
        Assert.False(standalone.Passed);
        Assert.Equal("Variable 'minAge' could not be resolved because no resolver was available.", standalone.RuleResults[0].FailureReason);
        Assert.Equal("Composite rule has no sub-rules.", RuleDiagnostics.EvaluateRule(new Rule<Person> { LogicOperator = LogicalOperator.AND }, anna).FailureReason);
        Assert.Equal("Date range could not be resolved.",
            RuleDiagnostics.EvaluateRule(Rule<Person>.CreateWithDateRange("JoinedOn", "BETWEEN", RuleDateRange.FromVariables("from", "to")), anna).FailureReason);
        Assert.Equal("Environment value 'Unknown' could not be resolved.", RuleDiagnostics.EvaluateRule(Rule<Person>.CreateWithEnvironment("Unknown", "==", 1), anna).FailureReason);
        Assert.Equal("Resolved field value was null.", RuleDiagnostics.EvaluateRule(Rule("Score", "EXISTS", 1), anna).FailureReason);
        // An operator that throws is caught and reported as a failure reason.
        Assert.StartsWith("Rule evaluation failed: ", RuleDiagnostics.EvaluateRule(Rule("Age", "LIKE", 1), anna).FailureReason);
        // Passes for a new Person whose JoinedOn was never set.
        Assert.True(RuleDiagnostics.EvaluateRule(Rule("JoinedOn", "<", "2000-01-01"), new Person()).Passed);

        meterListener.Dispose();
        double Sum(string instrument) => measurements.Where(m => m.Name == instrument).Sum(m => m.Value);
        // Worked counts: each collection call evaluates six rules (the composite and its two
        // sub-rules, two in set 2, one in set 3). Two calls give 12; the standalone set adds 2 and
        // the six single calls add 6, for 20. Failures are 4 + 5 + 2 + 5 = 16, and the one
        // exception is the LIKE rule. Only EvaluateRuleSet counts as a rule set evaluation.
        Assert.Equal(2, Sum("lanrinia.rulesengine.collection.evaluations"));
        Assert.Equal(1, Sum("lanrinia.rulesengine.ruleset.evaluations"));
        Assert.Equal(20, Sum("lanrinia.rulesengine.rule.evaluations"));
        Assert.Equal(16, Sum("lanrinia.rulesengine.rule.failures"));
        Assert.Equal(1, Sum("lanrinia.rulesengine.rule.exceptions"));
        Assert.Equal(2, measurements.Count(m => m.Name == "lanrinia.rulesengine.collection.duration"));
        Assert.Equal(1, measurements.Count(m => m.Name == "lanrinia.rulesengine.ruleset.duration"));
        Assert.Equal(20, measurements.Count(m => m.Name == "lanrinia.rulesengine.rule.duration"));
        Assert.Equal([true, true], activities.Where(a => a.OperationName == "rules.diagnostics.evaluate_collection").Select(a => a.GetTagItem("rules.collection.matched")));
        Assert.Equal(false, activities.Single(a => a.OperationName == "rules.diagnostics.evaluate_ruleset").GetTagItem("ruleset.passed"));
    }
}
