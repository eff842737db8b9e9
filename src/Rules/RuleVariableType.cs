/*
 * Names five value kinds: string, numeric, date-time, enum and boolean.
 */
namespace LanriNia.RulesEngine.Rules;

public enum RuleVariableType
{
    String,
    Numeric,
    DateTime,
    Enum,
    Boolean
}
