/*
 * Contracts the unit of work relies on: a context provider, a session that commits, and an object
 * context that queries, adds, deletes, commits and disposes entities.
 */
using System;
using System.Linq;

namespace Fenvilin
{
    public interface IObjectContextProvider
    {
        IObjectContext GetContext<T>() where T : IObjectContext;
    }
    public interface ISession
    {
        void Commit();
    }
    public interface IObjectContext : IDisposable
    {
        void Commit();
        IQueryable<T> Query<T>() where T : class;
        void Add<T>(T entity) where T : class;
        void Delete<T>(T entity) where T : class;
    }
    public interface ICollectionEntityRemoved
    {
        event Action<object> EntityRemoved;
    }
}
