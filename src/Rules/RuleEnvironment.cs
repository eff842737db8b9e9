using System.Globalization;

namespace LanriNia.RulesEngine.Rules;

/// <summary>
/// Represents a collection of named environment variables that can be referenced by rules.
/// Environment variables are provided at evaluation time by the host application.
/// </summary>
/// <example>
/// <code>
/// var environment = new RuleEnvironment();
/// environment.Register("CurrentDate", () => DateTime.Today);
/// environment.Register("CurrentYear", () => DateTime.Today.Year);
/// environment.Register("CurrentMonth", () => DateTime.Today.Month);
/// 
/// var result = ruleSet.Evaluate(item, environment);
/// </code>
/// </example>
public class RuleEnvironment
{
    /// <summary>
    /// Values are held as providers and run on each read, so time-based entries always reflect the
    /// moment of the lookup.
    /// </summary>
    private readonly Dictionary<string, Func<object?>> _valueProviders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="RuleEnvironment"/> class with default predefined values.
    /// </summary>
    public RuleEnvironment()
    {
        RegisterDefaults();
    }

    private void RegisterDefaults()
    {
        // Date and time
        Register("CurrentDate", () => DateTime.Today);
        // CurrentDateTime and the hour and minute entries use local time; only CurrentDateTimeUtc
        // uses UTC.
        Register("CurrentDateTime", () => DateTime.Now);
        Register("CurrentDateTimeUtc", () => DateTime.UtcNow);
        Register("CurrentYear", () => DateTime.Today.Year);
        Register("CurrentMonth", () => DateTime.Today.Month);
        // Uses the ISO 8601 week, so early January can fall in week 52 or 53 of the previous year.
        // For example, 1 January 2021 is in week 53.
        Register("CurrentWeek", () => ISOWeek.GetWeekOfYear(DateTime.Today));
        Register("CurrentDay", () => DateTime.Today.Day);
        Register("CurrentDayOfWeek", () => DateTime.Today.DayOfWeek);
        Register("CurrentHour", () => DateTime.Now.Hour);
        Register("CurrentMinute", () => DateTime.Now.Minute);

        // Day of week checks
        Register("IsWeekend", () => DateTime.Today.DayOfWeek == DayOfWeek.Saturday || DateTime.Today.DayOfWeek == DayOfWeek.Sunday);
        Register("IsWeekday", () => DateTime.Today.DayOfWeek != DayOfWeek.Saturday && DateTime.Today.DayOfWeek != DayOfWeek.Sunday);
    }

    /// <summary>
    /// Registers an environment variable with a value provider function.
    /// </summary>
    /// <param name="name">The name of the variable (case-insensitive).</param>
    /// <param name="valueProvider">A function that returns the current value of the variable.</param>
    public void Register(string name, Func<object?> valueProvider)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Environment value name cannot be empty", nameof(name));
        }

        // Registering an existing name replaces its provider, which lets callers override the
        // defaults.
        _valueProviders[name] = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
    }

    /// <summary>
    /// Registers an environment variable with a static value.
    /// </summary>
    /// <param name="name">The name of the variable (case-insensitive).</param>
    /// <param name="value">The static value of the variable.</param>
    public void Register(string name, object? value)
    {
        // The value is captured once, so a mutable reference type is shared by every read rather
        // than copied.
        Register(name, () => value);
    }

    /// <summary>
    /// Unregisters an environment variable.
    /// </summary>
    /// <param name="name">The name of the variable to remove.</param>
    /// <returns>True if the variable was removed; otherwise, false.</returns>
    public bool Unregister(string name)
    {
        // Default names can be removed as well.
        return _valueProviders.Remove(name);
    }

    /// <summary>
    /// Gets the current value of an environment variable.
    /// </summary>
    /// <param name="name">The name of the variable.</param>
    /// <returns>The current value of the variable, or null if the variable is not defined.</returns>
    public object? GetValue(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            // A blank name yields null, the same as an unknown name, so callers cannot tell the
            // two cases apart.
            return null;
        }

        if (_valueProviders.TryGetValue(name, out var provider))
        {
            return provider();
        }

        return null;
    }

    /// <summary>
    /// Checks if a variable is defined in this environment.
    /// </summary>
    /// <param name="name">The name of the variable.</param>
    /// <returns>True if the variable is defined; otherwise, false.</returns>
    public bool HasValue(string name)
    {
        return !string.IsNullOrWhiteSpace(name) && _valueProviders.ContainsKey(name);
    }

    /// <summary>
    /// Gets all available environment variable names.
    /// </summary>
    /// <returns>An enumerable of variable names.</returns>
    public IEnumerable<string> GetAllNames()
    {
        return _valueProviders.Keys;
    }

    /// <summary>
    /// Gets all environment variable values that match the specified type.
    /// </summary>
    /// <param name="type">The type to match against.</param>
    /// <returns>An enumerable of variable names whose values match the specified type.</returns>
    public IEnumerable<string> GetValuesByType(Type type)
    {
        // Nullable targets are reduced to their underlying type, so asking for int? matches
        // variables holding int.
        type = Nullable.GetUnderlyingType(type) ?? type;

        foreach (var kvp in _valueProviders)
        {
            // Every provider is invoked on each call, and variables whose current value is null
            // are never listed.
            var value = kvp.Value();
            if (value != null)
            {
                var valueType = value.GetType();
                if (valueType == type || type.IsAssignableFrom(valueType))
                {
                    yield return kvp.Key;
                }
                else if (IsNumericType(type) && IsNumericType(valueType))
                {
                    yield return kvp.Key;
                }
            }
        }
    }

    /// <summary>
    /// Gets all environment variable values that match the specified variable type.
    /// </summary>
    /// <param name="variableType">The variable type to match.</param>
    /// <returns>An enumerable of variable names whose values match the specified variable type.</returns>
    public IEnumerable<string> GetValuesByVariableType(RuleVariableType variableType)
    {
        foreach (var kvp in _valueProviders)
        {
            var value = kvp.Value();
            if (value != null)
            {
                var inferredType = InferVariableType(value.GetType());
                if (inferredType == variableType)
                {
                    yield return kvp.Key;
                }
            }
        }
    }

    private static RuleVariableType InferVariableType(Type type)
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

        // Unknown types fall back to String here, whereas GetVariableTypeFromClrType throws for
        // them.
        return RuleVariableType.String;
    }

    private static bool IsNumericType(Type type)
    {
        return type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
               type == typeof(uint) || type == typeof(ulong) || type == typeof(ushort) || type == typeof(sbyte) ||
               type == typeof(float) || type == typeof(double) || type == typeof(decimal);
    }

    /// <summary>
    /// Gets a new instance of the <see cref="RuleEnvironment"/> class with the default predefined values.
    /// </summary>
    public static RuleEnvironment Default => new RuleEnvironment();
}
