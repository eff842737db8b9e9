/*
 * String keys for built-in environment values such as the current date, time parts and weekend or
 * weekday flags. Each key's text equals its constant's name.
 */
namespace LanriNia.RulesEngine.Rules;

public static class BuiltInEnvironmentValues
{
    public const string CurrentDate = "CurrentDate";
    public const string CurrentDateTime = "CurrentDateTime";
    public const string CurrentDateTimeUtc = "CurrentDateTimeUtc";
    public const string CurrentYear = "CurrentYear";
    public const string CurrentMonth = "CurrentMonth";
    public const string CurrentWeek = "CurrentWeek";
    public const string CurrentDay = "CurrentDay";
    public const string CurrentDayOfWeek = "CurrentDayOfWeek";
    public const string CurrentHour = "CurrentHour";
    public const string CurrentMinute = "CurrentMinute";
    public const string IsWeekend = "IsWeekend";
    public const string IsWeekday = "IsWeekday";
}
