/*
 * Date helpers: TrimMilliseconds drops the sub-second part so file times can be compared at whole
 * seconds, and CurrentMillis gives milliseconds since the Unix epoch.
 */
using System;

namespace SELVAVO.Core
{
    internal static class TrimDateTime
    {
        public static DateTime TrimMilliseconds(this DateTime dt)
        {
            // The new value has DateTimeKind.Unspecified, and all ticks below one second are
            // dropped.
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, 0);
        }
    }
    internal static class CurrentMillis
    {
        /// <summary>
        /// Gets the Current Unix Timestamp, Milliseconds since Jan 1st 1970.
        /// </summary>
        public static long Millis { get { return (long)((DateTime.UtcNow - Jan1st1970).TotalMilliseconds); } }

        #region Private Fields

        private static readonly DateTime Jan1st1970
            = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #endregion Private Fields
    }
}
