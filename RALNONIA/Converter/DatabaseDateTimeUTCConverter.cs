using System;
using System.ComponentModel;
using System.Globalization;

namespace RALNONIA.Converter
{
    /// <summary>
    /// simple converter bewteen string and DateTime type (UTC for database) - also see https://docs.microsoft.com/en-us/dotnet/standard/datetime/converting-between-date-and-time-zones
    /// </summary>
    internal class DatabaseDateTimeUTCConverter : TypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                string strVal = ((string) value).Trim();
                if (strVal.Length == 0)
                {
                    // Empty text means MinValue, the reverse of ConvertTo below.
                    return DateTime.MinValue;
                }
                else
                {
                    try
                    {
                        string strConv = "yyyy-MM-dd HH:mm:ss.fff 'UTC' zzz";

                        // Adding a zero offset marks the text as UTC; ParseExact then returns a
                        // local-time DateTime, e.g. "2020-01-01 12:00:00.000" gives 13:00 local at
                        // UTC+1.
                        return DateTime.ParseExact(strVal + " UTC +0000", strConv, System.Globalization.CultureInfo.InvariantCulture);
                    }
                    catch (FormatException ex)
                    {
                        throw new FormatException("Not able to convert " + value + " to UTC DateTime", ex);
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
            if (destinationType == typeof(string) && value is DateTime)
            {
                // alwas convert to UTC here!!!
                DateTime dtVal = (DateTime) value;

                // MinValue is written as empty text so it round-trips through ConvertFrom.
                if (dtVal == DateTime.MinValue)
                {
                    return string.Empty;
                }

                // A value whose Kind is Unspecified is taken as local time by ToUniversalTime; the
                // format matches the strftime text in DB_Schema, whatever the culture's separators.
                return dtVal.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }
    }
}
