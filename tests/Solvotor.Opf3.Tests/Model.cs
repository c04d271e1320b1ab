/*
 * Supplies a shared model of Customer with its Orders and a Db helper that gives each caller a new
 * database file. Orders link to their customer through CustomerId, which the relation on Customer
 * fills. Db.Oracle creates both tables with their sequences in one storage.
 */
using System;
using System.Collections.Generic;
using Solvotor.Opf3;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages.Oracle;

namespace Solvotor.Opf3.Tests
{
	[Persistent("Customer")]
	public class Customer
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		/// <summary>
		/// Matches the NOT NULL column created by Db.Oracle.
		/// </summary>
		[Field("Name", AllowDBNull = false)]
		public string Name { get; set; }

		[Field("Age")]
		public int Age { get; set; }

		[Relation("Id = CustomerId")]
		private ObjectSetHolder<Order> _orders = new ObjectSetHolder<Order>();

		public ObjectSet<Order> Orders
		{
			get { return _orders.InnerObject; }
		}

		/// <summary>
		/// Exposes the holder itself, not only its InnerObject set.
		/// </summary>
		public ObjectSetHolder<Order> OrdersHolder
		{
			get { return _orders; }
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

	/// <summary>
	/// A storage on a new SQLite database with the tables of the model.
	/// </summary>
	internal static class Db
	{
		public static string NewFile()
		{
			// A new GUID per call gives each test its own file under the temp folder; nothing here
			// deletes it.
			return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "opf3-" + Guid.NewGuid().ToString("N") + ".db");
		}

		public static OracleStorage Oracle()
		{
			OracleStorage storage = new OracleStorage("Data Source=" + NewFile());
			foreach (string sql in new[] {
				"CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, Age INTEGER CHECK (Age >= 0))",
				"CREATE SEQUENCE CustomerSequence",
				"CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES Customer(Id), Total NUMERIC)",
				"CREATE SEQUENCE OrdersSequence" })
				storage.ExecuteCommand(new SqlQuery(sql));
			return storage;
		}
	}
}
