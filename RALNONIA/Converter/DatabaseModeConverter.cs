/*
 * Converts between text and the two-value DatabaseMode enum in both directions, with Update as the
 * fallback. Parsing trims the text, ignores case and turns empty or unrecognised names into Update
 * instead of failing. Writing yields the member's name.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace RALNONIA.Converter
{
    /// <summary>
    /// enum to store and retrieve database model
    /// </summary>
    public enum DatabaseMode { Update, Create }
    
    /// <summary>
    /// simple converter bewteen string and DatabaseMode type#
    /// </summary>
    internal class DatabaseModeConverter : TypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                string str = ((string) value).Trim();
                if (str.Length == 0)
                {
                    return DatabaseMode.Update;
                }
                else
                {
                    try
                    {
                        // Case is ignored and numeric text is read as the underlying value, so
                        // "create", " Create " and "1" all give Create.
                        return Enum.Parse(typeof(DatabaseMode), str, true);
                    }
                    catch (ArgumentException)
                    {
                        // An unknown name such as "Migrate" ends up as Update rather than as an
                        // error.
                        return DatabaseMode.Update;
                    }
                    catch (FormatException ex)
                    {
                        throw new FormatException("Not able to convert " + value + " to DatabaseMode", ex);
                    }
                }
            }
            else
            {
                return base.ConvertFrom(context, culture, value);
            }
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is DatabaseMode)
            {
                // Gives "Update" or "Create", which ConvertFrom reads back to the same member.
                return Enum.GetName(typeof(DatabaseMode), value);
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
