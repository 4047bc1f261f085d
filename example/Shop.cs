/*
 * Defines the shop model and its SQLite storage. Order holds its lines and raises EntityRemoved
 * for each line it drops. ShopContext points the base context at shop.db and passes it a rule that
 * answers IGreeter with a new Greeter, and SQLiteConfiguration registers SQLite with EF6.
 * CreateDatabase builds the tables by hand and must run before a context is used, since EF is told
 * never to create them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using Fenvilin.EntityFramework;

namespace Fenvilin.Example
{
    public interface IGreeter
    {
        string Greet(string customer);
    }
    public class Greeter : IGreeter
    {
        public string Greet(string customer)
        {
            return "Dear " + customer;
        }
    }

    public class Order : ICollectionEntityRemoved
    {
        public int Id { get; set; }
        public string Customer { get; set; }
        public virtual ICollection<OrderLine> Lines { get; set; } = new List<OrderLine>();
        /// <summary>
        /// Not a column; the tests expect it to be filled on orders loaded from the store and null
        /// on newly added ones.
        /// </summary>
        [NotMapped]
        public IGreeter Greeter { get; set; }

        public event Action<object> EntityRemoved;

        public void RemoveLine(OrderLine line)
        {
            Lines.Remove(line);
            // The event is raised after Remove, and the tests expect it to turn the removal into a
            // deleted row on Commit.
            EntityRemoved?.Invoke(line);
        }
    }
    public class OrderLine
    {
        public int Id { get; set; }
        public int OrderId { get; set; }
        public string Product { get; set; }
    }

    public class ShopContext : ObjectContext
    {
        private const string DatabaseFile = "shop.db";
        private const string ConnectionString = "Data Source=" + DatabaseFile;
        /// <summary>
        /// Table names follow EF6's pluralised defaults for Order and OrderLine; OrderId is NOT
        /// NULL, so no line can be stored without an order.
        /// </summary>
        private const string Schema =
            "CREATE TABLE Orders (Id INTEGER PRIMARY KEY, Customer TEXT);" +
            "CREATE TABLE OrderLines (Id INTEGER PRIMARY KEY, OrderId INTEGER NOT NULL REFERENCES Orders (Id), Product TEXT);";

        public ShopContext()
            : base(ConnectionString, x => x == typeof(IGreeter), x => new Greeter())
        {
        }

        public DbSet<Order> Orders { get; set; }

        /// <summary>
        /// Starts a fresh database file with the shop's tables.
        /// </summary>
        public static void CreateDatabase()
        {
            // File.Delete ignores a missing file, so the first run works; every call wipes all
            // stored data.
            File.Delete(DatabaseFile);
            using (var connection = new SQLiteConnection(ConnectionString))
            using (var command = new SQLiteCommand(Schema, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Found by EF6 beside ShopContext: SQLite as the store, connections made from the context's
    /// connection string, and no database initializer since the provider cannot create databases.
    /// </summary>
    public class SQLiteConfiguration : DbConfiguration, IDbConnectionFactory
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetDefaultConnectionFactory(this);
            // A null initializer stops EF from creating or checking the schema for ShopContext.
            SetDatabaseInitializer<ShopContext>(null);
        }

        public DbConnection CreateConnection(string nameOrConnectionString)
        {
            return new SQLiteConnection(nameOrConnectionString);
        }
    }
}
