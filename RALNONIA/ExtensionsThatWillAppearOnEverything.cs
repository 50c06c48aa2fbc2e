/*
 * Lets Entity Framework lookups fall back to a freshly made value instead of returning null, and
 * marks every row of a set for removal.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace RALNONIA
{
    public static class ExtensionsThatWillAppearOnEverything
    {
        /// <summary>
        /// A value counts as missing when it is null or equal to default(T), so for an int,
        /// 0.IfNullCreateDefault(() =&gt; 5) returns 5.
        /// </summary>
        public static T IfNullCreateDefault<T>(this T value, Func<T> callback_create_default)
        {
            return value != null && !value.Equals(default(T)) ? value : callback_create_default();
        }

        public static T FirstOrDefaultWithFallback<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate, Func<T> callback_create_default)
        {
            return source.FirstOrDefault(predicate).IfNullCreateDefault(callback_create_default);
        }

        public static T FirstOrDefaultWithFallback<T>(this System.Data.Entity.IDbSet<T> source, Expression<Func<T, bool>> predicate) where T : class
        {
            // The query runs first, and Create is called only when the query finds nothing.
            return source.FirstOrDefault(predicate).IfNullCreateDefault(() => source.Create());
        }

        public static T FirstOrDefaultWithFallback<T>(this System.Data.Entity.IDbSet<T> source) where T : class
        {
            return source.FirstOrDefault().IfNullCreateDefault(() => source.Create());
        }

        public static void Clear<T>(this System.Data.Entity.DbSet<T> dbSet) where T : class
        {
            // Enumerating the set loads its rows, and the deletion takes effect at SaveChanges.
            dbSet.RemoveRange(dbSet);
        }
    }
}
