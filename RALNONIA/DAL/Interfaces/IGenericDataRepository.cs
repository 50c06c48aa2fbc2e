/*
 * Defines the repository contract: three read queries with optional eager loading, filtered by
 * in-memory predicates, plus a delete that takes any number of entities in one call.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;


namespace RALNONIA.DAL.Interfaces
{
    public interface IGenericDataRepository<T> where T : class
    {
        IList<T> GetAll(params Expression<Func<T, object>>[] navigationProperties);
        IList<T> GetList(Func<T, bool> where, params Expression<Func<T, object>>[] navigationProperties);
        T GetSingle(Func<T, bool> where, params Expression<Func<T, object>>[] navigationProperties);

        void Remove(params T[] items);
    }
}
