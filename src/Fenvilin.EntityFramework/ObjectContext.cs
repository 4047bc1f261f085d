/*
 * Gives entities that load into the context a way to receive resolved values for their public
 * properties. It also links their collection-removal events to context deletion. The constructor
 * hooks the state manager's change event, so every entity tracked as Unchanged passes through
 * OnEntityMaterialized. The two delegates passed in decide which property types are filled and
 * with what. Commit, Query, Add and Delete forward to SaveChanges and Set<T>.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Reflection;

namespace Fenvilin.EntityFramework
{
    public abstract class ObjectContext : DbContext, IObjectContext
    {
        private readonly Func<Type, bool> _isTypeRegistered;
        private readonly Func<Type, object> _resolveType;

        /// <summary>
        /// The default delegates reject every type, so no property is ever filled.
        /// </summary>
        protected ObjectContext()
            : this(x => false, x => x)
        {
        }

        protected ObjectContext(string nameOrConnectionString)
            : this(nameOrConnectionString, x => false, x => x)
        {
        }

        protected ObjectContext(Func<Type, bool> isTypeRegistered, Func<Type, object> resolveType)
        {
            _isTypeRegistered = isTypeRegistered;
            _resolveType = resolveType;
            // Subscribing here means every entity the context tracks afterwards reaches the
            // handler, whether it comes from a query or an attach.
            Configuration.LazyLoadingEnabled = true;
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter)this).ObjectContext.ObjectStateManager.ObjectStateManagerChanged += ObjectStateManagerChanged;
        }

        protected ObjectContext(string nameOrConnectionString, Func<Type, bool> isTypeRegistered, Func<Type, object> resolveType)
            : base(nameOrConnectionString)
        {
            _isTypeRegistered = isTypeRegistered;
            _resolveType = resolveType;
            Configuration.LazyLoadingEnabled = true;
            ((System.Data.Entity.Infrastructure.IObjectContextAdapter)this).ObjectContext.ObjectStateManager.ObjectStateManagerChanged += ObjectStateManagerChanged;
        }

        private void ObjectStateManagerChanged(object sender, CollectionChangeEventArgs e)
        {
            // Only additions to the state manager matter; removals are ignored.
            if (e.Action == CollectionChangeAction.Add)
            {
                var objectStateManager = sender as ObjectStateManager;
                // Entities added through Add<T> enter as Added and are skipped, so only loaded or
                // attached entities are filled.
                if (objectStateManager.GetObjectStateEntry(e.Element).State == EntityState.Unchanged)
                {
                    OnEntityMaterialized(e.Element, objectStateManager);
                }
            }
        }

        private void OnEntityMaterialized(object entity, ObjectStateManager objectStateManager)
        {
            var properties = entity.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var propertyInfo in properties)
            {
                // Each public instance property whose type the predicate accepts gets a fresh
                // value from the resolver for that type. SetValue throws if such a property has no
                // public setter.
                if (_isTypeRegistered(propertyInfo.PropertyType))
                {
                    propertyInfo.SetValue(entity, _resolveType(propertyInfo.PropertyType), null);
                }
            }
            SetEntityRemovedEvent(entity, objectStateManager);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }

        private void SetEntityRemovedEvent(object entity, ObjectStateManager objectStateManager)
        {
            if (IsImplemented(entity.GetType(), typeof(ICollectionEntityRemoved)))
            {
                // Only the first related end is used. An entity with no navigation ends gets no
                // handler.
                var relatedEnd = objectStateManager.GetRelationshipManager(entity).GetAllRelatedEnds().FirstOrDefault();
                if (relatedEnd != null)
                {
                    var objectQuery = relatedEnd.CreateSourceQuery() as ObjectQuery;
                    if (objectQuery != null && objectQuery.Context != null)
                    {
                        ((ICollectionEntityRemoved)entity).EntityRemoved += objectQuery.Context.DeleteObject;
                    }
                }
            }
        }

        private static bool IsImplemented(Type objectType, Type interfaceType)
        {
            // Matches the exact interface type only.
            return objectType.GetInterfaces().Any(i => i == interfaceType);
        }

        public void Commit()
        {
            SaveChanges();
        }

        public IQueryable<T> Query<T>() where T : class
        {
            return Set<T>();
        }

        public void Add<T>(T entity) where T : class
        {
            Set<T>().Add(entity);
        }

        public void Delete<T>(T entity) where T : class
        {
            // The entity is only marked for deletion. The database changes on Commit.
            Set<T>().Remove(entity);
        }
    }
}
