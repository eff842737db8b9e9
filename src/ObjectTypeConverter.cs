using System;
using System.ComponentModel;

namespace LanriNia.RulesEngine
{
    /// <summary>
    /// Turns strings into the narrowest matching type: int first, then double, then bool, and
    /// otherwise the string itself. Non-string input goes to the base converter.
    /// </summary>
    public class ObjectTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        { 
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context,
                  System.Globalization.CultureInfo culture, object value)
        {
            if (value is string input)
            {
                // Try numeric types
                if (int.TryParse(input, out var i))
                    return i;

                // Runs only after int fails, so "42" stays an int and "4.5" becomes a double.
                // Parsing uses the given culture.
                if (double.TryParse(input, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, culture, out var d))
                    return d;

                // Try boolean
                if (bool.TryParse(input, out var b))
                    return b;

                // Fallback to string
                return input;
            }

            return base.ConvertFrom(context, culture, value);
        }
    }
}
