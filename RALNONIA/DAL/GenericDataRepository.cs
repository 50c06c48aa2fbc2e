/*
 * Reads and deletes entities of any mapped type. Each call gets its own context from
 * DbContextFactory and disposes it before returning. Queries can eager-load navigation properties
 * and return untracked entities, which Remove later attaches to a new context in order to delete
 * them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Migrations;

using RALNONIA.DAL.Interfaces;
using static RALNONIA.SqliteConnection;

namespace RALNONIA.DAL
{
    public class GenericDataRepository<T> : IGenericDataRepository<T> where T : class
    {
        #region interface implementation
        #region query methods
        public virtual IList<T> GetAll(params Expression<Func<T, object>>[] navigationProperties)
        {
            List<T> list;

            using (MyDBContext dbContext = DbContextFactory())
            {
                IQueryable<T> dbQuery = dbContext.Set<T>();

                //Apply eager loading
                foreach (Expression<Func<T, object>> navigationProperty in navigationProperties)
                {
                    // Each expression adds one Include, so the related entities come back with the
                    // same query; with no arguments the plain set is queried.
                    dbQuery = dbQuery.Include<T, object>(navigationProperty);
                }

                // AsNoTracking returns objects the context does not track, so the context can be
                // disposed as soon as the list is built.
                list = dbQuery.AsNoTracking().ToList<T>();
            }

            return list;
        }

        public virtual IList<T> GetList(Func<T, bool> where, params Expression<Func<T, object>>[] navigationProperties)
        {
            List<T> list;

            using (MyDBContext dbContext = DbContextFactory())
            {
                IQueryable<T> dbQuery = dbContext.Set<T>();

                //Apply eager loading
                foreach (Expression<Func<T, object>> navigationProperty in navigationProperties)
                {
                    dbQuery = dbQuery.Include<T, object>(navigationProperty);
                }

                // The filter is a Func, not an Expression, so this Where runs in memory: every row
                // of the set is loaded and then tested one by one.
                list = dbQuery.AsNoTracking().Where<T>(where).ToList<T>();
            }

            return list;
        }

        public virtual T GetSingle(Func<T, bool> where, params Expression<Func<T, object>>[] navigationProperties)
        {
            T item = null;

            using (MyDBContext dbContext = DbContextFactory())
            {
                IQueryable<T> dbQuery = dbContext.Set<T>();

                //Apply eager loading
                foreach (Expression<Func<T, object>> navigationProperty in navigationProperties)
                {
                    dbQuery = dbQuery.Include<T, object>(navigationProperty);
                }

                // As in GetList, the Func predicate runs in memory, reading rows until the first
                // match; the result is null when none matches.
                item = dbQuery.AsNoTracking().FirstOrDefault<T>(where);
            }

            return item;
        }
        #endregion query methods


        #region modifying methods
        public void Remove(params T[] items)
        {
            using (MyDBContext dbContext = DbContextFactory())
            {
                foreach (T item in items)
                {
                    // Setting the state attaches each untracked item to this context and marks it
                    // deleted; all deletes go out in the one SaveChanges call below.
                    dbContext.Entry(item).State = EntityState.Deleted;
                }

                dbContext.SaveChanges();
            }
        }
        #endregion modifying methods
        #endregion interface implementation
    }
}
