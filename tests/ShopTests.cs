/*
 * Each test opens a unit of work over a recreated database, so no test sees another's rows.
 * StoredOrder commits an order, disposes, and reloads it through a new context, so the test works
 * on a loaded entity. StoredProducts disposes before querying, so it reads only committed rows.
 * The tests therefore check what reached the file, not what a context still holds in memory.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Fenvilin.Example;
using Xunit;

namespace Fenvilin.Tests
{
    /// <summary>
    /// Storing, container filling and removal through UnitOfWork and ShopContext, each from fresh
    /// tables in shop.db.
    /// </summary>
    public class ShopTests
    {
        private static UnitOfWork Open()
        {
            // On any other architecture the test ends as skipped before the database file is
            // touched.
            Assert.SkipUnless(RuntimeInformation.ProcessArchitecture == Architecture.X64, "SQLite.Interop has no Arm build; the x86-64 pass of .ci/run runs this test.");
            ShopContext.CreateDatabase();
            return UnitOfWork.Configure(c => c.WithContext<ShopContext>()).Initialize();
        }

        private static Order StoredOrder(UnitOfWork unitOfWork, params string[] products)
        {
            var order = new Order { Customer = "Ada" };
            foreach (var product in products)
            {
                order.Lines.Add(new OrderLine { Product = product });
            }
            unitOfWork.GetContext<ShopContext>().Add(order);
            unitOfWork.Commit();
            unitOfWork.Dispose();
            // Single expects exactly one order, which holds because the database was just
            // recreated.
            return unitOfWork.GetContext<ShopContext>().Query<Order>().Single();
        }

        private static string[] StoredProducts(UnitOfWork unitOfWork)
        {
            unitOfWork.Dispose();
            return unitOfWork.GetContext<ShopContext>().Query<OrderLine>().OrderBy(l => l.Id).Select(l => l.Product).ToArray();
        }

        [Fact]
        public void StoresQueriesAndDeletesEntities()
        {
            using var unitOfWork = Open();
            var shop = unitOfWork.GetContext<ShopContext>();
            var apples = new OrderLine { Product = "apples" };
            shop.Add(new Order { Customer = "Ada", Lines = { apples, new OrderLine { Product = "pears" } } });
            // Add alone writes nothing; the row appears only after Commit.
            Assert.Empty(shop.Query<OrderLine>());
            unitOfWork.Commit();
            shop.Delete(apples);
            unitOfWork.Commit();

            Assert.Equal(new[] { "pears" }, StoredProducts(unitOfWork));
        }

        [Fact]
        public void LoadedEntitiesGetRegisteredPropertiesFromTheContainer()
        {
            using var unitOfWork = Open();
            var loaded = StoredOrder(unitOfWork);
            var added = new Order { Customer = "Bob" };
            unitOfWork.GetContext<ShopContext>().Add(added);

            // Only the reloaded order went through loading, so only it got a Greeter; Add leaves
            // its properties untouched.
            Assert.IsType<Greeter>(loaded.Greeter);
            Assert.Null(added.Greeter);
        }

        [Fact]
        public void RemovedLineIsDeletedOnCommit()
        {
            using var unitOfWork = Open();
            var order = StoredOrder(unitOfWork, "apples", "pears");
            order.RemoveLine(order.Lines.First());
            unitOfWork.Commit();

            Assert.Equal(new[] { "pears" }, StoredProducts(unitOfWork));
        }

        [Fact]
        public void LineAddedAndRemovedInOneUnitOfWorkIsNeverStored()
        {
            using var unitOfWork = Open();
            var order = StoredOrder(unitOfWork, "apples");
            var plums = new OrderLine { Product = "plums" };
            order.Lines.Add(plums);
            // plums is linked to the loaded order and added to the context, then removed before
            // any Commit; the test expects that no row is ever written for it.
            unitOfWork.GetContext<ShopContext>().Add(plums);
            order.RemoveLine(plums);
            unitOfWork.Commit();

            Assert.Equal(new[] { "apples" }, StoredProducts(unitOfWork));
        }
    }
}
