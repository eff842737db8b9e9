using LanriNia.RulesEngine.Evaluators;

namespace LanriNia.RulesEngine.Rules;

/// <summary>
/// Represents a variable that can be used in rules, including its name, value, and type.
/// Variables enable expression-based rules where the rule input can reference named values.
/// </summary>
/// <example>
/// <code>
/// var user = new RuleVariable { Name = "user", Value = new User { Name = "John" }, VariableType = RuleVariableType.Object };
/// var requiredName = new RuleVariable { Name = "requiredName", Value = "John", VariableType = RuleVariableType.String };
/// 
/// var ruleSet = new RuleSet&lt;User, ReviewResult&gt;()
/// {
///     Result = ReviewResult.Approved,
///     Rules = new List&lt;Rule&lt;User&gt;&gt;()
///     {
///         new Rule&lt;User&gt;(u => u.Name, "==", requiredName)
///     }
/// };
/// </code>
/// </example>
public class RuleVariable
{
    /// <summary>
    /// Gets or sets the unique identifier of the variable.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the name of the variable.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the value of the variable.
    /// </summary>
    public object? Value { get; set; }

    /// <summary>
    /// Gets or sets the type of the variable.
    /// </summary>
    public RuleVariableType VariableType { get; set; }

    /// <summary>
    /// Gets or sets an optional description for the variable.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Gets all available operators for this variable type.
    /// </summary>
    /// <returns>A collection of operator symbols that can be used with this variable type.</returns>
    public IEnumerable<string> GetAvailableOperators()
    {
        // Numeric variables offer the operators for decimal, whatever numeric type the field
        // actually has.
        return VariableType switch
        {
            RuleVariableType.String => OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(string)),
            RuleVariableType.Numeric => OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(decimal)),
            RuleVariableType.DateTime => OperatorEvaluatorFactory.GetAvailableOperatorsForType(typeof(DateTime)),
            RuleVariableType.Boolean => ["==", "!="],
            RuleVariableType.Enum => ["==", "!="],
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Checks if this variable type is compatible with a given field type.
    /// </summary>
    /// <param name="fieldType">The type of the field.</param>
    /// <returns>True if the variable type is compatible with the field type.</returns>
    public bool IsCompatibleWithType(Type fieldType)
    {
        fieldType = Nullable.GetUnderlyingType(fieldType) ?? fieldType;

        // Object variables, or other types not handled here, are never compatible with any field
        // type.
        return VariableType switch
        {
            RuleVariableType.String => fieldType == typeof(string),
            RuleVariableType.Numeric => IsNumericType(fieldType),
            RuleVariableType.DateTime => fieldType == typeof(DateTime) || fieldType == typeof(DateTimeOffset),
            RuleVariableType.Boolean => fieldType == typeof(bool),
            RuleVariableType.Enum => fieldType.IsEnum,
            _ => false
        };
    }

    /// <summary>
    /// Gets the variable type that best matches the given CLR type.
    /// </summary>
    /// <param name="type">The CLR type to match.</param>
    /// <returns>The matching variable type.</returns>
    public static RuleVariableType GetVariableTypeFromClrType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        if (type == typeof(string))
        {
            return RuleVariableType.String;
        }

        if (IsNumericType(type))
        {
            return RuleVariableType.Numeric;
        }

        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            return RuleVariableType.DateTime;
        }

        if (type == typeof(bool))
        {
            return RuleVariableType.Boolean;
        }

        if (type.IsEnum)
        {
            return RuleVariableType.Enum;
        }

        // Throws for unsupported types rather than falling back to String, unlike the similar
        // inference in RuleEnvironment.
        throw new ArgumentException($"Unsupported type: {type.Name}");
    }

    private static bool IsNumericType(Type type)
    {
        return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
               type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte) ||
               type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    /// <summary>
    /// Returns a string representation of the variable.
    /// </summary>
    public override string ToString()
    {
        // The output is prefixed with "$", for example "$limit (Numeric: 5)".
        return $"${Name} ({VariableType}: {Value})";
    }
}
