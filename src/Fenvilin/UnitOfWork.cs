/*
 * Builds a unit of work that lazily creates one object context per context type and commits or
 * disposes them together. Configuration collects factories keyed by type, with the first
 * registration winning, and Initialize hands that dictionary to a new UnitOfWork. GetContext then
 * reuses a cached context or invokes the registered factory, and throws
 * ContextNotRegisteredException when none exists.
 */
using System;
using System.Collections.Generic;

namespace Fenvilin
{
    public class UnitOfWork : ISession, IObjectContextProvider, IDisposable
    {
        private readonly IDictionary<Type, IObjectContext> _contexts;

        /// <summary>
        /// This is the same dictionary the building Configuration holds, so registrations made on
        /// it after Initialize are also visible here.
        /// </summary>
        internal IDictionary<Type, Func<IObjectContext>> ContextFactories { get; set; }

        internal UnitOfWork()
        {
            _contexts = new Dictionary<Type, IObjectContext>();
        }

        /// <summary>
        /// Commits only contexts already created through GetContext; registered types never
        /// requested are not instantiated.
        /// </summary>
        public void Commit()
        {
            foreach (var context in _contexts.Values)
            {
                context.Commit();
            }
        }
        public IObjectContext GetContext<T>() where T : IObjectContext
        {
            if (_contexts.ContainsKey(typeof(T)))
                return _contexts[typeof(T)];
            if (!ContextFactories.ContainsKey(typeof(T)))
                throw new ContextNotRegisteredException(typeof(T));
            var newObjectContext = ContextFactories[typeof(T)].Invoke();
            _contexts[typeof(T)] = newObjectContext;
            return newObjectContext;
        }
        public void Dispose()
        {
            foreach (var context in _contexts.Values)
            {
                context.Dispose();
            }
            // Clearing makes a later GetContext build fresh contexts from the factories instead of
            // returning disposed ones.
            _contexts.Clear();
        }

        public static Configuration Configure() 
        {
            return new Configuration();
        }

        public static Configuration Configure(Action<Configuration> withContexts)
        {
            var configuration = new Configuration();
            withContexts.Invoke(configuration);
            return configuration;

        }

    }
    public class Configuration
    {
        private readonly IDictionary<Type, Func<IObjectContext>> _contextFactories = new Dictionary<Type, Func<IObjectContext>>();
        public Configuration WithContext<T>() where T : IObjectContext, new()
        {
            this.WithContext<T>(() => new T());
            return this;
        }
        public Configuration WithContext<T>(Func<IObjectContext> factory)
        {
            // The first registration for a type wins, and later calls for the same T are silently
            // ignored.
            if (!_contextFactories.ContainsKey(typeof(T)))
                _contextFactories[typeof(T)] = factory;

            return this;
        }
        public Configuration WithContext<T>(IObjectContext context)
        {
            // Every UnitOfWork from this configuration receives this same instance, and each one
            // disposes it.
            this.WithContext<T>(() => context);
            return this;
        }
        public UnitOfWork Initialize()
        {
            return new UnitOfWork
            {
                ContextFactories = _contextFactories
            };
        }
    }
}
