/*
 * Describes a date interval whose start and end each come independently from one of three sources:
 * a literal, a named rule variable, or a named environment value. The static factories pick one
 * source per end, and ResolveStartDate and ResolveEndDate share ResolveDate, which selects that
 * source and converts its value to a date with the time dropped. Rule.ResolveValue calls both and,
 * when either end yields null, uses null as the comparison value; otherwise it formats the two
 * dates as a start|end string.
 */
namespace LanriNia.RulesEngine.Rules;

public class RuleDateRange
{
    public object? StartValue { get; set; }
    /// <summary>
    /// A flag only takes effect when its matching name is non-blank; otherwise resolution falls
    /// through to the next source.
    /// </summary>
    public bool StartUsesVariable { get; set; }
    public string? StartVariableName { get; set; }
    public bool StartUsesEnvironment { get; set; }
    public string? StartEnvironmentName { get; set; }

    public object? EndValue { get; set; }
    public bool EndUsesVariable { get; set; }
    public string? EndVariableName { get; set; }
    public bool EndUsesEnvironment { get; set; }
    public string? EndEnvironmentName { get; set; }

    /// <summary>
    /// Literal ends keep their full DateTime here; the time of day is discarded only when the range
    /// is resolved.
    /// </summary>
    public static RuleDateRange FromLiterals(DateTime start, DateTime end) => new()
    {
        StartValue = start,
        EndValue = end
    };

    public static RuleDateRange FromVariables(string startVariableName, string endVariableName) => new()
    {
        StartUsesVariable = true,
        StartVariableName = startVariableName,
        EndUsesVariable = true,
        EndVariableName = endVariableName
    };

    public static RuleDateRange FromLiteralAndVariable(DateTime start, string endVariableName) => new()
    {
        StartValue = start,
        EndUsesVariable = true,
        EndVariableName = endVariableName
    };

    public static RuleDateRange FromVariableAndLiteral(string startVariableName, DateTime end) => new()
    {
        StartUsesVariable = true,
        StartVariableName = startVariableName,
        EndValue = end
    };

    public static RuleDateRange FromEnvironment(string startEnvironmentName, string endEnvironmentName) => new()
    {
        StartUsesEnvironment = true,
        StartEnvironmentName = startEnvironmentName,
        EndUsesEnvironment = true,
        EndEnvironmentName = endEnvironmentName
    };

    public static RuleDateRange FromLiteralToEnvironment(DateTime start, string endEnvironmentName) => new()
    {
        StartValue = start,
        EndUsesEnvironment = true,
        EndEnvironmentName = endEnvironmentName
    };

    public static RuleDateRange FromEnvironmentToLiteral(string startEnvironmentName, DateTime end) => new()
    {
        StartUsesEnvironment = true,
        StartEnvironmentName = startEnvironmentName,
        EndValue = end
    };

    public static RuleDateRange FromVariableToEnvironment(string startVariableName, string endEnvironmentName) => new()
    {
        StartUsesVariable = true,
        StartVariableName = startVariableName,
        EndUsesEnvironment = true,
        EndEnvironmentName = endEnvironmentName
    };

    public static RuleDateRange FromEnvironmentToVariable(string startEnvironmentName, string endVariableName) => new()
    {
        StartUsesEnvironment = true,
        StartEnvironmentName = startEnvironmentName,
        EndUsesVariable = true,
        EndVariableName = endVariableName
    };

    public DateTime? ResolveStartDate(Func<string, object?>? variableResolver, RuleEnvironment? environment)
        => ResolveDate(StartValue, StartUsesVariable, StartVariableName, StartUsesEnvironment, StartEnvironmentName, variableResolver, environment);

    public DateTime? ResolveEndDate(Func<string, object?>? variableResolver, RuleEnvironment? environment)
        => ResolveDate(EndValue, EndUsesVariable, EndVariableName, EndUsesEnvironment, EndEnvironmentName, variableResolver, environment);

    private static DateTime? ResolveDate(
        object? literalValue,
        bool usesVariable,
        string? variableName,
        bool usesEnvironment,
        string? environmentName,
        Func<string, object?>? variableResolver,
        RuleEnvironment? environment)
    {
        object? dateValue = null;

        // Variable outranks environment, which outranks the literal: with both flags set, only the
        // variable is read.
        if (usesVariable && !string.IsNullOrWhiteSpace(variableName))
        {
            // A null resolver, or one that returns null, leaves this end and so the whole range
            // unresolved.
            dateValue = variableResolver?.Invoke(variableName!);
        }
        else if (usesEnvironment && !string.IsNullOrWhiteSpace(environmentName))
        {
            // Likewise a null environment, or a missing value in it, yields null for this end.
            dateValue = environment?.GetValue(environmentName!);
        }
        else
        {
            dateValue = literalValue;
        }

        return ConvertToDateTime(dateValue);
    }

    private static DateTime? ConvertToDateTime(object? value)
    {
        if (value == null)
            return null;

        if (value is DateTime dateTime)
            return dateTime.Date;

        // Takes the offset's own clock time without converting to UTC, so a value at 23:30 with
        // offset +05:00 keeps its own calendar day.
        if (value is DateTimeOffset dateTimeOffset)
            return dateTimeOffset.DateTime.Date;

        // Strings parse under the current culture; unparseable strings and any other type, such as
        // a number, give null.
        if (value is string stringValue && DateTime.TryParse(stringValue, out var parsedDate))
            return parsedDate.Date;

        return null;
    }

    public override string ToString()
    {
        // Shows the same source order as resolution, using ? when the literal is absent.
        var startDesc = StartUsesVariable ? "$" + StartVariableName
            : StartUsesEnvironment ? "@" + StartEnvironmentName
            : StartValue?.ToString() ?? "?";

        var endDesc = EndUsesVariable ? "$" + EndVariableName
            : EndUsesEnvironment ? "@" + EndEnvironmentName
            : EndValue?.ToString() ?? "?";

        return $"[{startDesc} .. {endDesc}]";
    }
}
