/*
 * Opens an Oracle storage on a fresh database file and creates the two tables and their sequences
 * with plain SqlQuery commands. It then saves a customer with two orders in one call. Finally a
 * second context reads them back, once by an ObjectQuery with the orders loaded through the
 * relation and once by a LINQ query.
 */
using System;
using System.IO;
using Solvotor.Opf3;
using Solvotor.Opf3.Linq;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages.Oracle;

namespace Example
{
	[Persistent("Customer")]
	public class Customer
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		/// <summary>
		/// PrepareQuery turns this relation into a condition comparing each child field with this
		/// customer's current value of the paired parent member.
		/// </summary>
		[Relation("Id = CustomerId")]
		private ObjectSetHolder<Order> _orders = new ObjectSetHolder<Order>();

		public ObjectSet<Order> Orders
		{
			get { return _orders.InnerObject; }
		}
	}

	[Persistent("Orders")]
	public class Order
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("CustomerId")]
		public long CustomerId { get; set; }

		[Field("Total")]
		public decimal Total { get; set; }
	}

	public static class Program
	{
		public static void Main()
		{
			// The Oracle client in stubs/ stands in for the real one and keeps the data in SQLite.
			string file = Path.Combine(Path.GetTempPath(), "opf3-example.db");
			// File.Delete does nothing when the file is absent. Starting from an empty file keeps
			// the CREATE statements below from failing on objects left by an earlier run.
			File.Delete(file);
			OracleStorage storage = new OracleStorage("Data Source=" + file);
			// The two SQL builders shown accept only SqlQuery, ObjectExpression and
			// PersistentObjectExpression, so the LINQ query at the end needs a builder of its own
			// in this collection.
			storage.StorageCommandBuilders.Add(new LinqQueryCommandBuilder());

			storage.ExecuteCommand(new SqlQuery("CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name TEXT)"));
			storage.ExecuteCommand(new SqlQuery("CREATE SEQUENCE CustomerSequence"));
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER REFERENCES Customer(Id), Total NUMERIC)"));
			storage.ExecuteCommand(new SqlQuery("CREATE SEQUENCE OrdersSequence"));

			ObjectContext context = new ObjectContext(storage);
			Customer customer = new Customer { Name = "Ann Smith" };
			customer.Orders.Add(new Order { Total = 12.50m });
			customer.Orders.Add(new Order { Total = 99.90m });
			// The Id members are auto-numbers, so the INSERTs give AutoNumberItems and
			// ExecuteCommand runs them with ExecuteScalar.
			context.PersistChanges(customer, PersistDepths.FullObjectGraph);

			ObjectContext reading = new ObjectContext(storage);
			foreach (Customer c in reading.GetObjectSet<Customer>(new ObjectQuery<Customer>("Name Like {0}", "Ann%")))
			{
				Console.WriteLine("ObjectQuery: customer {0} {1}", c.Id, c.Name);
				foreach (Order o in c.Orders)
					Console.WriteLine("  order {0}: {1}", o.Id, o.Total);
			}

			foreach (var row in reading.GetPersistents<Order>().Where(o => o.Total > 50m).Select(o => new { o.Id, o.Total }))
				Console.WriteLine("LINQ: order {0} over 50: {1}", row.Id, row.Total);
		}
	}
}
