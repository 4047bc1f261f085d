/*
 * Pins down UnitOfWork's registration and lifetime rules with RecordingContext, a context without
 * storage that only counts Commit and Dispose calls. The tests expect four things: a type
 * registered twice keeps its first form, contexts are built lazily on first GetContext and then
 * cached, Commit and Dispose reach only contexts already handed out, and the next request after
 * Dispose builds a new context.
 */
using System.Linq;
using Xunit;

namespace Fenvilin.Tests
{
    public class RecordingContext : IObjectContext
    {
        /// <summary>
        /// Public counters let the tests read how often the unit of work called each method.
        /// </summary>
        public int Commits;
        public int Disposals;
        public void Commit() { Commits++; }
        public void Dispose() { Disposals++; }
        public IQueryable<T> Query<T>() where T : class { return Enumerable.Empty<T>().AsQueryable(); }
        public void Add<T>(T entity) where T : class { }
        public void Delete<T>(T entity) where T : class { }
    }
    public class OtherContext : RecordingContext { }

    public class UnitOfWorkTests
    {
        [Fact]
        public void ConfigureRegistersEachFormAndTheFirstRegistrationWins()
        {
            var instance = new OtherContext();
            var configuration = UnitOfWork.Configure(c => c.WithContext<RecordingContext>().WithContext<OtherContext>(instance));
            // OtherContext is already registered with instance, so this factory is ignored, as the
            // later asserts show.
            configuration.WithContext<OtherContext>(() => new OtherContext());
            var first = configuration.Initialize();
            var second = UnitOfWork.Configure().WithContext<RecordingContext>(() => instance).Initialize();

            Assert.IsType<RecordingContext>(first.GetContext<RecordingContext>());
            // A type-only registration builds a new context for each unit of work, so two
            // Initialize calls give different objects.
            Assert.NotSame(first.GetContext<RecordingContext>(), configuration.Initialize().GetContext<RecordingContext>());
            Assert.Same(instance, first.GetContext<OtherContext>());
            // An instance registration hands the same object to every unit of work.
            Assert.Same(instance, configuration.Initialize().GetContext<OtherContext>());
            Assert.Same(instance, second.GetContext<RecordingContext>());
        }

        [Fact]
        public void GetContextCreatesOnFirstRequestAndCaches()
        {
            var calls = 0;
            var configuration = UnitOfWork.Configure();
            var unitOfWork = configuration.Initialize();
            // Registered after Initialize: the unit of work still sees it.
            configuration.WithContext<RecordingContext>(() => { calls++; return new RecordingContext(); });

            Assert.Equal(0, calls);
            Assert.Same(unitOfWork.GetContext<RecordingContext>(), unitOfWork.GetContext<RecordingContext>());
            Assert.Equal(1, calls);
            var error = Assert.Throws<ContextNotRegisteredException>(() => unitOfWork.GetContext<OtherContext>());
            // The message gives the full type name of the missing context.
            Assert.Equal("Context Fenvilin.Tests.OtherContext has not been registered.", error.Message);
        }

        [Fact]
        public void CommitCommitsOnlyOpenContexts()
        {
            // other is registered but never requested, so Commit leaves it alone.
            RecordingContext other = new OtherContext();
            var unitOfWork = UnitOfWork.Configure().WithContext<RecordingContext>().WithContext<OtherContext>(other).Initialize();
            var context = (RecordingContext)unitOfWork.GetContext<RecordingContext>();

            unitOfWork.Commit();

            Assert.Equal(1, context.Commits);
            Assert.Equal(0, other.Commits);
        }

        [Fact]
        public void DisposeDisposesOpenContextsAndLaterRequestsBuildFreshOnes()
        {
            RecordingContext other = new OtherContext();
            var unitOfWork = UnitOfWork.Configure().WithContext<RecordingContext>().WithContext<OtherContext>(other).Initialize();
            var context = (RecordingContext)unitOfWork.GetContext<RecordingContext>();

            unitOfWork.Dispose();
            var fresh = (RecordingContext)unitOfWork.GetContext<RecordingContext>();
            unitOfWork.Commit();

            // The requested context was disposed once and never committed, while other, never
            // requested, was not disposed; the later Commit reached only the fresh context.
            Assert.Equal(1, context.Disposals);
            Assert.Equal(0, other.Disposals);
            Assert.NotSame(context, fresh);
            Assert.Equal(0, context.Commits);
            Assert.Equal(1, fresh.Commits);
        }
    }
}
