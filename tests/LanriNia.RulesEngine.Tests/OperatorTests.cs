/*
 * Checks how the operator evaluator factory maps CLR types to evaluator classes and ordered
 * operator lists, and how a RuleVariable's kind picks its operators, accepts CLR types and is
 * inferred from one. Assert.Equal on the operator arrays compares order as well as content, so
 * reordering an operator list breaks these tests.
 */
using LanriNia.RulesEngine.Evaluators;
using LanriNia.RulesEngine.Rules;

namespace LanriNia.RulesEngine.Tests;

public class OperatorTests
{
    [Fact]
    public void Factory_picks_the_evaluator_and_operators_for_each_type()
    {
        Assert.IsType<NumericOperatorEvaluator>(OperatorEvaluatorFactory.GetEvaluator(typeof(decimal)));
        // Nullable numeric types get a separate evaluator class from non-nullable decimal, while
        // nullable DateTimeOffset, bool and enum types map to the same evaluators as their kinds.
        Assert.IsType<NumericOperatorEvaluatorNullable>(OperatorEvaluatorFactory.GetEvaluator(typeof(int?)));
        Assert.IsType<StringOperatorEvaluator>(OperatorEvaluatorFactory.GetEvaluator(typeof(string)));
        Assert.IsType<DateTimeOperatorEvaluator>(OperatorEvaluatorFactory.GetEvaluator(typeof(DateTimeOffset?)));
        Assert.IsType<BooleanOperatorEvaluator>(OperatorEvaluatorFactory.GetEvaluator(typeof(bool?)));
        Assert.IsType<EnumOperatorEvaluator>(OperatorEvaluatorFactory.GetEvaluator(typeof(Tier?)));

        // A nullable numeric type gets the six comparisons plus NOT EXISTS and EXISTS, in that
        // order; the non-nullable double on the next line gets the six alone.
        Assert.Equal(["==", "!=", ">", "<", ">=", "<=", "NOT EXISTS", "EXISTS"], OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(double?)));
        Assert.Equal(["==", "!=", ">", "<", ">=", "<="], OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(double)));
        // DateTime adds BETWEEN and NOT BETWEEN after the comparisons, while an enum offers only
        // equality.
        Assert.Equal(["==", "!=", ">", "<", ">=", "<=", "BETWEEN", "NOT BETWEEN"], OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(DateTime)));
        Assert.Contains("NOT STARTS WITH", OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(string)));
        Assert.Equal(["==", "!="], OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(Tier)));
        // long has no evaluator here although GetVariableTypeFromClrType below classes long? as
        // Numeric, and a plain class such as Person has no operator list.
        Assert.Throws<ArgumentException>(() => OperatorEvaluatorFactory.GetEvaluator(typeof(long)));
        Assert.Throws<ArgumentException>(() => OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(Person)));
    }

    [Fact]
    public void Variables_offer_operators_and_types_matching_their_kind()
    {
        // A Numeric variable offers the same list as non-nullable decimal, so it has no EXISTS or
        // NOT EXISTS.
        Assert.Equal(OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(decimal)), new RuleVariable { VariableType = RuleVariableType.Numeric }.GetAvailableOperators());
        Assert.Contains("BETWEEN", new RuleVariable { VariableType = RuleVariableType.DateTime }.GetAvailableOperators());
        Assert.Contains("IS IN", new RuleVariable { VariableType = RuleVariableType.String }.GetAvailableOperators());
        Assert.Equal(["==", "!="], new RuleVariable { VariableType = RuleVariableType.Boolean }.GetAvailableOperators());
        Assert.Equal(["==", "!="], new RuleVariable { VariableType = RuleVariableType.Enum }.GetAvailableOperators());

        // Compatibility follows the variable's kind: nullable float passes as Numeric,
        // DateTimeOffset as DateTime and Tier as Enum, while string fails for Numeric and int for
        // Boolean.
        Assert.True(new RuleVariable { VariableType = RuleVariableType.Numeric }.IsCompatibleWithType(typeof(float?)));
        Assert.False(new RuleVariable { VariableType = RuleVariableType.Numeric }.IsCompatibleWithType(typeof(string)));
        Assert.True(new RuleVariable { VariableType = RuleVariableType.DateTime }.IsCompatibleWithType(typeof(DateTimeOffset)));
        Assert.True(new RuleVariable { VariableType = RuleVariableType.Enum }.IsCompatibleWithType(typeof(Tier)));
        Assert.False(new RuleVariable { VariableType = RuleVariableType.Boolean }.IsCompatibleWithType(typeof(int)));

        Assert.Equal(RuleVariableType.Numeric, RuleVariable.GetVariableTypeFromClrType(typeof(long?)));
        Assert.Equal(RuleVariableType.DateTime, RuleVariable.GetVariableTypeFromClrType(typeof(DateTimeOffset)));
        Assert.Equal(RuleVariableType.Enum, RuleVariable.GetVariableTypeFromClrType(typeof(DayOfWeek)));
        Assert.Equal(RuleVariableType.Boolean, RuleVariable.GetVariableTypeFromClrType(typeof(bool)));
        Assert.Throws<ArgumentException>(() => RuleVariable.GetVariableTypeFromClrType(typeof(Person)));
    }
}
