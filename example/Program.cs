/*
 * Runs the unit of work end to end on a fresh shop.db. It stores two orders, reads them back
 * through a new context after Dispose, removes one line and commits, then prints the error for an
 * unregistered context.
 */
using System;
using System.Linq;
using Fenvilin.EntityFramework;

namespace Fenvilin.Example
{
    public class Program
    {
        public static void Main()
        {
            ShopContext.CreateDatabase();
            // Registered by type alone, ShopContext is built on the first GetContext call.
            var unitOfWork = UnitOfWork.Configure(c => c.WithContext<ShopContext>()).Initialize();
            var shop = unitOfWork.GetContext<ShopContext>();
            shop.Add(new Order { Customer = "Ada", Lines = { new OrderLine { Product = "apples" }, new OrderLine { Product = "pears" } } });
            shop.Add(new Order { Customer = "Bob", Lines = { new OrderLine { Product = "bread" } } });
            unitOfWork.Commit();
            unitOfWork.Dispose();

            // Dispose dropped the old context, so this call builds a new one.
            shop = unitOfWork.GetContext<ShopContext>();
            var orders = shop.Query<Order>().OrderBy(o => o.Id).ToList();
            foreach (var order in orders)
            {
                Console.WriteLine("{0}: {1}", order.Greeter.Greet(order.Customer), string.Join(", ", order.Lines.Select(l => l.Product)));
            }
            orders[0].RemoveLine(orders[0].Lines.First());
            unitOfWork.Commit();
            Console.WriteLine("Lines left: {0}", string.Join(", ", shop.Query<OrderLine>().OrderBy(l => l.Id).Select(l => l.Product)));

            try
            {
                // Only ShopContext is registered, so asking for its base type throws.
                unitOfWork.GetContext<ObjectContext>();
            }
            catch (ContextNotRegisteredException e)
            {
                Console.WriteLine(e.Message);
            }
            unitOfWork.Dispose();
        }
    }
}
