/*
 * Exercises evaluation end to end: collections choosing among rule sets, flat rules with value
 * conversion, composite rules, collection variables, environment values, date ranges and
 * culture-aware conversion. Cases read the shared Anna (30, Gold, member, joined 2023-05-01, no
 * Score, balance 250) or a new Person. Tests change only their own collections, so Anna stays as
 * declared.
 */
using System.Globalization;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Tests;

public class EvaluationTests
{
    private static Rule<Person> Rule(string field, string op, object? value) => new() { Field = field, Operator = op, Value = value };

    private static readonly Person Anna = new()
    {
        Name = "Anna", Age = 30, Score = null, Balance = 250m, JoinedOn = new DateTime(2023, 5, 1), IsMember = true, Tier = Tier.Gold
    };

    [Fact]
    public void Collection_returns_the_smallest_matching_result_and_every_match_in_order()
    {
        var collection = new RuleSetCollection<Person, int>();
        collection.AddRuleSet([Rule("Age", ">=", 18), Rule("IsMember", "==", true)], 20);
        collection.AddRuleSet([Rule("Name", "STARTS WITH", "an"), Rule("JoinedOn", "<", new DateTime(2024, 1, 1))], 10);
        collection.AddRuleSet([Rule("Tier", "==", Tier.Gold), Rule("Score", "NOT EXISTS", null)], 5);
        collection.AddRuleSet([Rule("Balance", ">", 1000m)], 1);

        // EvaluateFirst gives the smallest passing result, not the first one added. Sets 20, 10
        // and 5 pass (STARTS WITH ignores case), and Balance 250 fails against 1000, so the result
        // is 5; EvaluateAll lists the passes in ascending order.
        Assert.Equal(5, collection.EvaluateFirst(Anna));
        Assert.Equal([5, 10, 20], collection.EvaluateAll(Anna));

        var gold = collection.RuleSets.Single(set => set.Result == 5);
        Assert.True(gold.Evaluate(Anna));
        // An inactive set is skipped unless onlyActive is false.
        gold.IsActive = false;
        Assert.Equal(10, collection.EvaluateFirst(Anna));
        Assert.Equal([10, 20], collection.EvaluateAll(Anna));
        Assert.Equal(5, collection.EvaluateFirst(Anna, onlyActive: false));

        collection.RemoveRuleSet(collection.RuleSets.Single(set => set.Result == 10));
        Assert.Equal([5, 20], collection.EvaluateAll(Anna, onlyActive: false));
        // With no set passing, EvaluateFirst gives 0 for int results and EvaluateAll is empty.
        Assert.Equal(0, collection.EvaluateFirst(new Person { Age = 5 }));
        Assert.Empty(collection.EvaluateAll(new Person { Age = 5 }));
    }

    /// <summary>
    /// Rows convert the value to the field's type: "30.0" equals 30, 30.5 isn't truncated, and int
    /// 250 meets decimal 250. An unconvertible value, a null field, an infinite bound, a missing or
    /// empty field, or an empty operator makes the rule false, even for !=. Enums match by name in
    /// any case or by number; "true" and 0 convert for bools, but "yes" doesn't; text operators
    /// ignore case.
    /// </summary>
    [Theory]
    [InlineData("Age", "==", "30.0", true)]
    [InlineData("Age", "<", 30.5, true)]
    [InlineData("Age", "!=", "thirty", false)]
    [InlineData("Balance", ">=", 250, true)]
    [InlineData("Score", "NOT EXISTS", null, true)]
    [InlineData("Score", "EXISTS", null, false)]
    [InlineData("Score", ">", 1, false)]
    [InlineData("Age", "<", double.PositiveInfinity, false)]
    [InlineData("Score", "!=", double.NaN, false)]
    [InlineData("Tier", "==", "gold", true)]
    [InlineData("Tier", "==", "3", true)]
    [InlineData("Tier", "!=", 2, true)]
    [InlineData("IsMember", "==", "true", true)]
    [InlineData("IsMember", "!=", 0, true)]
    [InlineData("IsMember", "==", "yes", false)]
    [InlineData("Name", "CONTAINS", "NN", true)]
    [InlineData("Name", "IS IN", "bob,anna", true)]
    [InlineData("Name", "NOT ENDS WITH", "A", false)]
    [InlineData("JoinedOn", "BETWEEN", "2023-06-01|2023-01-01", true)]
    [InlineData("JoinedOn", "NOT BETWEEN", "2023-01-01|2023-04-30", true)]
    [InlineData("JoinedOn", ">=", "2023-05-01T23:59:00", true)]
    [InlineData("JoinedOn", "==", "not a date", false)]
    [InlineData("Missing", "==", 1, false)]
    [InlineData("", "==", 1, false)]
    [InlineData("Age", "", 30, false)]
    public void Flat_rules_convert_both_sides_before_comparing(string field, string op, object? value, bool expected)
    {
        // Date rows: bounds are split on '|' and may come in either order, since June 1 | Jan 1
        // still holds May 1. A midnight JoinedOn passes >= 23:59 on the same day, so the time of
        // day is not compared.
        Assert.Equal(expected, Rule(field, op, value).Evaluate(Anna));
    }

    /// <summary>
    /// Each row reaches a different type's comparison with a non-null value and expects
    /// ArgumentException. Operator names are case-sensitive ("contains" is not CONTAINS), and bools
    /// and enums take no ordering, unlike the empty operator above, which gives false.
    /// </summary>
    [Theory]
    [InlineData("Age", "LIKE", 1)]
    [InlineData("Score", "LIKE", 1)]
    [InlineData("Name", "contains", "a")]
    [InlineData("JoinedOn", "LIKE", "2024-01-01")]
    [InlineData("IsMember", ">", false)]
    [InlineData("Tier", ">", "Gold")]
    public void Unknown_operators_throw(string field, string op, object value)
    {
        var withScore = new Person { Name = "Anna", Score = 1, JoinedOn = DateTime.Today, IsMember = true, Tier = Tier.Gold };
        Assert.Throws<ArgumentException>(() => Rule(field, op, value).Evaluate(withScore));
    }

    [Fact]
    public void Composite_rules_combine_sub_rules_with_and_or()
    {
        var or = new Rule<Person> { LogicOperator = LogicalOperator.OR, SubRules = [Rule("Age", "<", 18), Rule("Tier", "==", "Gold")] };
        var and = new Rule<Person> { LogicOperator = LogicalOperator.AND, SubRules = [Rule("Age", ">=", 18), Rule("IsMember", "==", false)] };
        // Holds for Anna: or passes on Tier Gold, and "anna" matches Name ignoring case.
        var nested = new Rule<Person> { LogicOperator = LogicalOperator.AND, SubRules = [or, Rule("Name", "==", "anna")] };

        Assert.True(or.Evaluate(Anna));
        Assert.False(and.Evaluate(Anna));
        Assert.True(nested.Evaluate(Anna));
        // A composite with no sub-rules is false for AND and OR alike.
        Assert.False(new Rule<Person> { LogicOperator = LogicalOperator.AND }.Evaluate(Anna));
        Assert.False(new Rule<Person> { LogicOperator = LogicalOperator.OR }.Evaluate(Anna));

        var collection = new RuleSetCollection<Person, int>();
        collection.AddRuleSet([and], 1);
        collection.AddRuleSet([nested], 2);
        // Set 1 fails through the AND, so the nested set's 2 comes first.
        Assert.Equal(2, collection.EvaluateFirst(Anna));
        // ToString wraps each composite in parentheses and shows values as given.
        Assert.Equal("((Age < 18 OR Tier == Gold) AND Name == anna)", nested.ToString());
    }

    [Fact]
    public void Collection_variables_are_managed_and_read_at_each_evaluation()
    {
        var collection = new RuleSetCollection<Person, int>();
        var minAge = collection.AddVariable("minAge", 18, RuleVariableType.Numeric, "adult from");
        // Without an explicit type, the type comes from the value, here Enum for Tier.
        var tier = collection.AddVariable("tier", Tier.Gold);
        collection.AddVariable<string>("prefix", "An");

        Assert.Throws<ArgumentException>(() => collection.AddVariable(" ", 1, RuleVariableType.Numeric));
        // Names are unique ignoring case and may not be blank.
        Assert.Throws<ArgumentException>(() => collection.AddVariable("MINAGE", 21));
        Assert.Same(minAge, collection.GetVariable("MinAge"));
        Assert.Same(tier, collection.GetVariable(tier.Id));
        Assert.Null(collection.GetVariable(Guid.NewGuid()));
        Assert.Equal(RuleVariableType.Enum, tier.VariableType);
        // The numeric variable matches int? and the enum one doesn't. Only $-prefixed references
        // resolve, with the name matched ignoring case.
        Assert.Equal(["minAge"], collection.GetVariablesForType(typeof(int?)).Select(v => v.Name));
        Assert.Equal(["prefix"], collection.GetVariablesByType(RuleVariableType.String).Select(v => v.Name));
        Assert.Equal(18, collection.ResolveVariableReference("$MINAGE"));
        Assert.Null(collection.ResolveVariableReference("minAge"));
        Assert.Null(collection.ResolveVariableReference("$unknown"));
        Assert.True(RuleSetCollection<Person, int>.IsVariableReference("$minAge"));
        Assert.False(RuleSetCollection<Person, int>.IsVariableReference(18));

        collection.AddRuleSet([Rule<Person>.CreateWithVariable("Age", ">=", "minAge"), Rule<Person>.CreateWithVariable("Tier", "==", "tier")], 1);
        collection.AddRuleSet([Rule<Person>.CreateWithVariable("Name", "STARTS WITH", "prefix")], 2);
        Assert.Equal(1, collection.EvaluateFirst(Anna));

        // Rules read the variable's current value at each evaluation: 30 >= 40 fails set 1,
        // leaving set 2 on the prefix "An".
        Assert.True(collection.UpdateVariable("minAge", 40));
        Assert.False(collection.UpdateVariable("unknown", 1));
        Assert.Equal(2, collection.EvaluateFirst(Anna));

        Assert.True(collection.UpdateVariable("MinAge", 18));
        Assert.Equal(1, collection.EvaluateFirst(Anna));
        Assert.True(collection.RemoveVariable("minAge"));
        Assert.False(collection.RemoveVariable("minAge"));
        Assert.Null(collection.GetVariable("minAge"));
        // A rule whose variable was removed fails, though its text still shows the reference.
        Assert.Equal(2, collection.EvaluateFirst(Anna));
        Assert.Equal("Age >= $minAge", collection.RuleSets[0].Rules[0].ToString());
    }

    [Fact]
    public void Environment_values_are_registered_read_and_used_by_rules()
    {
        var environment = new RuleEnvironment();
        // The twelve built-in names a new environment holds.
        string[] builtIn =
        [
            BuiltInEnvironmentValues.CurrentDate, BuiltInEnvironmentValues.CurrentDateTime, BuiltInEnvironmentValues.CurrentDateTimeUtc,
            BuiltInEnvironmentValues.CurrentYear, BuiltInEnvironmentValues.CurrentMonth, BuiltInEnvironmentValues.CurrentWeek,
            BuiltInEnvironmentValues.CurrentDay, BuiltInEnvironmentValues.CurrentDayOfWeek, BuiltInEnvironmentValues.CurrentHour,
            BuiltInEnvironmentValues.CurrentMinute, BuiltInEnvironmentValues.IsWeekend, BuiltInEnvironmentValues.IsWeekday,
        ];
        Assert.Equal(builtIn.Order(), environment.GetAllNames().Order());
        Assert.Equal(DateTime.Today.Year, environment.GetValue("currentyear"));
        Assert.Equal(DateTime.Today.DayOfWeek, environment.GetValue(BuiltInEnvironmentValues.CurrentDayOfWeek));
        Assert.NotEqual(environment.GetValue(BuiltInEnvironmentValues.IsWeekend), environment.GetValue(BuiltInEnvironmentValues.IsWeekday));

        int reads = 0;
        environment.Register("Region", "EU");
        // A delegate runs on every read, so two reads give 1 and then 2.
        environment.Register("Reads", () => ++reads);
        environment.Register("Limit", 500m);
        Assert.Equal(1, environment.GetValue("reads"));
        Assert.Equal(2, environment.GetValue("Reads"));
        Assert.Throws<ArgumentException>(() => environment.Register(" ", 1));
        Assert.Null(environment.GetValue("missing"));
        Assert.False(environment.HasValue(""));
        Assert.True(environment.HasValue("REGION"));
        // No built-in is a string, so only Region is returned; decimal Limit counts as numeric for
        // int?.
        Assert.Equal(["Region"], environment.GetValuesByType(typeof(string)));
        Assert.Contains("Limit", environment.GetValuesByType(typeof(int?)));
        Assert.Equal([BuiltInEnvironmentValues.IsWeekend, BuiltInEnvironmentValues.IsWeekday], environment.GetValuesByVariableType(RuleVariableType.Boolean));
        Assert.Contains("Region", environment.GetValuesByVariableType(RuleVariableType.String));

        var collection = new RuleSetCollection<Person, int>();
        collection.AddVariable("maxLimit", 1000);
        collection.AddRuleSet([Rule<Person>.CreateWithEnvironment("Region", "==", "eu")], 3);
        collection.AddRuleSet([Rule<Person>.CreateWithEnvironmentAndVariable("Limit", "<=", "maxLimit")], 2);
        collection.AddRuleSet([Rule<Person>.CreateWithEnvironment(BuiltInEnvironmentValues.CurrentYear, "<", 2000)], 1);
        // Region matches "eu" ignoring case, Limit 500 <= maxLimit 1000 passes, and the current
        // year is not before 2000, so 2 comes first, then 3.
        Assert.Equal(2, collection.EvaluateFirst(Anna, environment));
        Assert.Equal([2, 3], collection.EvaluateAll(Anna, environment));
        Assert.Equal("@Region == eu", collection.RuleSets[0].Rules[0].ToString());

        Assert.True(environment.Unregister("limit"));
        Assert.False(environment.Unregister("limit"));
        Assert.False(environment.HasValue("Limit"));
        // Without an environment, the Region rule fails.
        Assert.False(Rule<Person>.CreateWithEnvironment("Region", "==", "EU").Evaluate(Anna));
    }

    [Fact]
    public void Date_ranges_resolve_literal_variable_and_environment_ends()
    {
        var environment = new RuleEnvironment();
        environment.Register("SeasonStart", new DateTimeOffset(2024, 6, 1, 22, 0, 0, TimeSpan.Zero));
        var collection = new RuleSetCollection<Person, int>();
        collection.AddVariable("cutoff", new DateTime(2024, 12, 31, 18, 0, 0));

        var literal = Rule<Person>.CreateWithDateRange("JoinedOn", "BETWEEN", RuleDateRange.FromLiterals(new DateTime(2024, 1, 1), new DateTime(2024, 3, 31)));
        var outOfSeason = Rule<Person>.CreateWithDateRange("JoinedOn", "NOT BETWEEN", RuleDateRange.FromEnvironmentToVariable("SeasonStart", "cutoff"));
        var seasonInYear = Rule<Person>.CreateEnvironmentWithDateRange("SeasonStart", "BETWEEN", RuleDateRange.FromLiteralAndVariable(new DateTime(2024, 1, 1), "cutoff"));
        var unresolved = Rule<Person>.CreateWithDateRange("JoinedOn", "NOT BETWEEN", RuleDateRange.FromVariables("cutoff", "unknown"));
        collection.AddRuleSet([literal], 1);
        collection.AddRuleSet([outOfSeason, seasonInYear], 2);
        collection.AddRuleSet([unresolved], 3);

        // Traced: March 31 at 23:00 is inside Jan 1 to Mar 31 by date. It is outside the season
        // June 1 to Dec 31, and SeasonStart lies between Jan 1 and the cutoff, so sets 1 and 2
        // pass. Set 3's end "unknown" doesn't resolve, which fails even NOT BETWEEN.
        Assert.Equal([1, 2], collection.EvaluateAll(new Person { JoinedOn = new DateTime(2024, 3, 31, 23, 0, 0) }, environment));
        // June 1 lies within the season, so no set passes.
        Assert.Empty(collection.EvaluateAll(new Person { JoinedOn = new DateTime(2024, 6, 1) }, environment));
        Assert.Equal(2, collection.EvaluateFirst(new Person { JoinedOn = new DateTime(2024, 5, 1) }, environment));
        // Without SeasonStart, set 2 can't resolve its ranges.
        Assert.Equal(0, collection.EvaluateFirst(new Person { JoinedOn = new DateTime(2024, 5, 1) }, new RuleEnvironment()));

        // Literal ends print in DateTime's current-culture format, and an unset start prints as
        // "?".
        Assert.Equal($"JoinedOn BETWEEN [{new DateTime(2024, 1, 1)} .. {new DateTime(2024, 3, 31)}]", literal.ToString());
        Assert.Equal("JoinedOn NOT BETWEEN [@SeasonStart .. $cutoff]", outOfSeason.ToString());
        Assert.Equal("[? .. @End]", new RuleDateRange { EndUsesEnvironment = true, EndEnvironmentName = "End" }.ToString());

        var start = new DateTime(2024, 1, 1);
        var end = new DateTime(2024, 2, 1);
        environment.Register("Start", start);
        // End is registered as round-trip text and must resolve to the same DateTime.
        environment.Register("End", end.ToString("O"));
        Func<string, object?> variables = name => name switch { "start" => start, "end" => end, _ => null };
        RuleDateRange[] ranges =
        [
            RuleDateRange.FromLiterals(start, end), RuleDateRange.FromVariables("start", "end"),
            RuleDateRange.FromLiteralAndVariable(start, "end"), RuleDateRange.FromVariableAndLiteral("start", end),
            RuleDateRange.FromEnvironment("Start", "End"), RuleDateRange.FromLiteralToEnvironment(start, "End"),
            RuleDateRange.FromEnvironmentToLiteral("Start", end), RuleDateRange.FromVariableToEnvironment("start", "End"),
            RuleDateRange.FromEnvironmentToVariable("Start", "end"),
        ];
        // All nine combinations of literal, variable and environment ends resolve to the same
        // start and end.
        Assert.All(ranges, range => Assert.Equal(
            (start, end),
            (range.ResolveStartDate(variables, environment), range.ResolveEndDate(variables, environment))));
        // Variable ends need a resolver and environment ends need an environment, else null; a
        // number is not read as a date.
        Assert.Null(RuleDateRange.FromVariables("start", "end").ResolveStartDate(null, environment));
        Assert.Null(RuleDateRange.FromEnvironment("Start", "End").ResolveEndDate(variables, null));
        Assert.Null(new RuleDateRange { StartValue = 20240101 }.ResolveStartDate(variables, environment));
    }

    [Fact]
    public void Object_type_converter_picks_the_narrowest_type()
    {
        var converter = new ObjectTypeConverter();

        Assert.True(converter.CanConvertFrom(typeof(string)));
        // Text becomes int, then double, then bool if it fits, else it stays a string;
        // 4.5.ToString() follows the current culture.
        Assert.Equal(42, converter.ConvertFrom("42"));
        Assert.Equal(4.5, converter.ConvertFrom(4.5.ToString()));
        Assert.Equal(true, converter.ConvertFrom("True"));
        Assert.Equal("hello", converter.ConvertFrom("hello"));
    }

    [Fact]
    public void Numbers_are_read_in_the_culture_that_writes_them()
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Comma text is read in the current culture, so "250,0" equals 250 and "1,5" is below
            // 2; a culture passed to ConvertFrom overrides it.
            Assert.True(Rule("Balance", "==", "250,0").Evaluate(Anna));
            Assert.True(Rule("Score", ">", "1,5").Evaluate(new Person { Score = 2 }));
            Assert.Equal(4.5, new ObjectTypeConverter().ConvertFrom(null!, CultureInfo.InvariantCulture, "4.5"));
        }
        finally
        {
            // The culture is set back even when an assert fails, so later tests on this thread see
            // the previous culture.
            CultureInfo.CurrentCulture = previous;
        }
    }
}
