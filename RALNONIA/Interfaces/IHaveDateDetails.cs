using System;

namespace RALNONIA.Interfaces
{
    /// <summary>
    /// Interface to support creation/update date used with SQLiteExtensions as an extension
    /// method for DbSet<TSource> class only
    /// </summary>
    public interface IHaveDateDetails
    {
        /// <summary>
        /// Set on insert and kept on later updates by InsertRecord.
        /// </summary>
        DateTime created { get; set; }
        DateTime updated { get; set; }
    }
}
