using System;
using System.Data.Entity;   // to get access to DbContext
using System.Data.Entity.Infrastructure;
using System.IO;            // for memory stream
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters.Binary;  // specifically for BinaryFormatter (MemoryStream)
using static RALNONIA.SqliteConnection;
using RALNONIA.Interfaces;  // for T must be of IHavedate(s) interfaces

namespace RALNONIA
{
    /// <summary>
    /// helper static class holding extensions with respect to App++ datatypes
    /// </summary>
    public static class SqliteOperations
    {
        #region Extensions are essentially only valid as long as the DbContext is in scope - so use it right!!!
        /// <summary>
        /// inserts or updates the changed/new entry in the database; 
        /// upon changed insert, the update date-time is set accordingly to enable quick check for last changed!
        /// </summary>
        /// <typeparam name="TSource">database type</typeparam>
        /// <param name="db">Database</param>
        /// <param name="obj">inserted object</param>
        /// <param name="where">Expression of datatype; e.g. "s => s.name == search" with 'search' being the value one tries to find; for performance reasons a database query is only performed upon that</param>
        [Obsolete("Don't use SQL use Entity Framework!")]
        public static void InsertRecord<TSource>(this DbSet<TSource> db, TSource obj, Expression<Func<TSource, bool>> where) 
                                            where TSource : class, Interfaces.IHaveDateDetails
        {
            // Exceptions are rethrown unchanged; the catch only gives a place to set a breakpoint.
            try
            {
                using (MyDBContext dbCtx = DbContextFactory())
                {
                    // Deleting the old row and adding the new one commit together or not at all.
                    using var transaction = dbCtx.Database.BeginTransaction();
                    var compiledExpression = where.Compile();

                    // The lookup uses its own context and detaches its result, so dbObj is not
                    // tracked by dbCtx.
                    var dbObj = CheckDataExist<TSource>(where);
                    if (dbObj == null)
                    {
                        // A new entry is added - both dates are mandatory!!!
                        obj.created = DateTime.Now;
                        // Created and updated are set together for a new row, so a fresh record
                        // has equal timestamps.
                        obj.updated = DateTime.Now;

                        dbCtx.Entry(obj).State = System.Data.Entity.EntityState.Added;
                    }
                    else
                    {
                        // An existing entry is modified; we need to detach the old one & set various checkpoint
                        // (specifically, for the database the updated timestamp needs to change, as well
                        // as the created timestamp must *not* reflect the current time, i.e. we first
                        // assign by value and afterwards by reference!!!

                        obj.created = dbObj.created;
                        obj.updated = DateTime.Now;

                        // The old row is deleted and saved first, then obj is added, so a row
                        // sharing the same key is never added while the old one is still present;
                        // if the add fails, the transaction is not committed and the old row stays.
                        dbCtx.Entry(dbObj).State = System.Data.Entity.EntityState.Deleted;
                        dbCtx.SaveChanges();

                        dbCtx.Entry(obj).State = System.Data.Entity.EntityState.Added;
                    }

                    dbCtx.SaveChanges();
                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// helper function for (deep) copy as clones are only shallow copies!
        /// </summary>
        /// <typeparam name="T">valid type storable in db</typeparam>
        /// <param name="other">object to be copied</param>
        /// <returns>deep copy by value of object in T</returns>
        public static T DeepCopy<T>(T other)
        {
            // The type must be marked serializable, otherwise Serialize throws.
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(ms, other);
                // The stream is rewound so deserialization reads from the start of what was just
                // written.
                ms.Position = 0;
                return (T) formatter.Deserialize(ms);
            }
        }
        #endregion Extensions are essentially only valid as long as the DbContext is in scope - so use it right!!!


        #region private helper methods - shall be static extensions
        /// <summary>
        /// Tests whether a specific entry exist given a expression
        /// </summary>
        /// <typeparam name="TSource">database type</typeparam>
        /// <param name="where">Expression of datatype; e.g. "s => s.name == search" with 'search' being the value one tries to find</param>
        /// <returns><c>null</c> if no record can be found</returns>
        [Obsolete("Don't use SQL use Entity Framework!")]
        private static TSource CheckDataExist<TSource>(Expression<Func<TSource, bool>> where) where TSource : class
        {
            try
            {
                using (MyDBContext dbCtx = DbContextFactory())
                {
                    // Only the first match is used; further matches are ignored.
                    var entryDetails = dbCtx.Set<TSource>().Where(where).FirstOrDefault<TSource>();

                    if (entryDetails != null)
                    {
                        ((IObjectContextAdapter)dbCtx).ObjectContext.Detach(entryDetails);
                        return entryDetails;
                    }
                }
            }
            catch
            {
                // A failed lookup is passed on, so it is not taken for a missing record.
                throw;
            }

            return null;
        }
        #endregion private helper methods
    }
}
