/*
 * These tests check storage-level behaviour. They cover how Oracle driver errors map to
 * StorageException types, transaction events and how a rollback restores ObjectContext object
 * states, and MsSql save points and auto-numbering. They also check that a failed command closes
 * its connection and how NULL columns load. Each storage uses its own new database file through
 * Db.NewFile.
 */
using System;
using System.Data;
using System.Linq;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Storages;
using Solvotor.Opf3.Storages.MsSql;
using Solvotor.Opf3.Storages.Oracle;
using Xunit;

namespace Solvotor.Opf3.Tests.Storages
{
	/// <summary>
	/// Id is set by the tests, since it is not auto-numbered. The non-default initializers show
	/// whether a NULL column overwrote a property or left it alone.
	/// </summary>
	[Persistent("Item")]
	public class Item
	{
		[Field("Id", Identifier = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; } = "x";

		[Field("Qty")]
		public int Qty { get; set; } = 7;

		[Field("Rank")]
		public int? Rank { get; set; } = 3;
	}

	public class StorageTests
	{
		/// <summary>
		/// Keeps the last connection it created, so a test can read its state after a command
		/// fails.
		/// </summary>
		private class LastConnection : OracleStorage
		{
			public IDbConnection Last;

			public LastConnection() : base("Data Source=" + Db.NewFile()) { }

			public override IDbConnection CreateConnection() { return Last = base.CreateConnection(); }
		}

		private static MsSqlStorage MsSql()
		{
			var storage = new MsSqlStorage("Data Source=" + Db.NewFile());
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT, Qty INTEGER, Rank INTEGER)"));
			return storage;
		}

		private static string Customers(IStorage storage)
		{
			// Each customer is rendered as name plus age, sorted by name, for example "Ann1".
			return string.Join(",", new ObjectContext(storage).GetObjectSet<Customer>(new ObjectQuery<Customer>("SortBy Name")).Select(c => c.Name + c.Age));
		}

		private static string Items(IStorage storage)
		{
			return string.Join(",", new ObjectContext(storage).GetObjectSet<Item>(new ObjectQuery<Item>("SortBy Id")).Select(i => i.Name));
		}

		[Fact]
		public void OracleErrorsMapToStorageExceptions()
		{
			var storage = Db.Oracle();
			var context = new ObjectContext(storage);
			// The same query object runs twice, so the second run hits the duplicate Id 9, and the
			// exception must carry this very instance.
			var duplicate = new SqlQuery("INSERT INTO Customer (Id, Name, Age) VALUES (9, {0}, 1)", "Ann");
			storage.ExecuteCommand(duplicate);
			// This order references customer 9, so deleting that customer later is a foreign-key
			// violation.
			storage.ExecuteCommand(new SqlQuery("INSERT INTO Orders (Id, CustomerId, Total) VALUES (9, 9, 2)"));

			var e = Assert.Throws<IndexViolationException>(() => storage.ExecuteCommand(duplicate));
			Assert.Same(duplicate, e.Query);
			Assert.IsType<System.Data.OracleClient.OracleException>(e.InnerException);
			// In turn: a missing customer 99 fails the foreign key, Age -1 breaks a constraint, a
			// NULL name and an unknown table give a plain StorageException.
			Assert.Throws<ForeignKeyViolationException>(() => context.PersistChanges(new Order { CustomerId = 99 }, PersistDepths.Flat));
			Assert.Throws<StorageConstraintException>(() => context.PersistChanges(new Customer { Name = "Bob", Age = -1 }, PersistDepths.Flat));
			Assert.Throws<ForeignKeyViolationException>(() => storage.ExecuteCommand(new SqlQuery("DELETE FROM Customer WHERE Id = 9")));
			Assert.Throws<StorageException>(() => storage.ExecuteCommand(new SqlQuery("INSERT INTO Customer (Id, Name) VALUES (5, NULL)")));
			Assert.Throws<StorageException>(() => context.GetObjectSet<Customer>(new SqlQuery("SELECT * FROM Nothing")));
			// None of the failing commands left a row behind.
			Assert.Equal("Ann1", Customers(storage));
		}

		[Fact]
		public void CommitKeepsRowsAndRollbackRestoresObjectStates()
		{
			var storage = Db.Oracle();
			string events = "";
			storage.TransactionStart += (s, e) => events += "S";
			storage.TransactionCommit += (s, e) => events += "C";
			storage.TransactionRollback += (s, e) => events += "R";
			var ann = new Customer { Name = "Ann", Age = 1 };

			var transaction = storage.StartTransaction();
			Assert.Same(transaction, storage.ActiveTransaction);
			Assert.True(storage.IsTransactionActive);
			// Only one transaction can be active; a second start throws, and so does a Rollback
			// after Commit.
			Assert.Throws<InvalidOperationException>(() => storage.StartTransaction());
			var first = new ObjectContext(storage);
			first.PersistChanges(ann, PersistDepths.Flat);
			storage.Commit();
			Assert.False(storage.IsTransactionActive);
			Assert.Null(storage.ActiveTransaction);
			Assert.Throws<InvalidOperationException>(() => storage.Rollback());

			var context = new ObjectContext(storage);
			var loaded = context.GetObject<Customer>(new ObjectQuery<Customer>("Name = {0}", "Ann"));
			var bob = new Customer { Name = "Bob", Age = 2 };
			storage.StartTransaction();
			loaded.Age = 5;
			context.PersistChanges(loaded, PersistDepths.Flat);
			context.PersistChanges(bob, PersistDepths.Flat);
			first.MarkForDeletion(ann);
			first.PersistChanges(ann, PersistDepths.Flat);
			bob.Age = 3;
			context.PersistChanges(bob, PersistDepths.Flat);
			// Inserting Bob and then updating him inside the transaction leaves him Updated.
			Assert.Equal(ObjectStates.Updated, context.GetObjectInfo(bob).ObjectState);
			storage.Rollback();

			// Events run start, commit, start, rollback.
			Assert.Equal("SCSR", events);
			Assert.Equal("Ann1", Customers(storage));
			// Rollback puts Bob back to never-persisted and the loaded customer back to Loaded.
			// The in-memory Age 5 stays, so that customer still counts as modified.
			Assert.Equal(ObjectStates.None, context.GetObjectInfo(bob).ObjectState);
			Assert.Equal(ObjectStates.Loaded, context.GetObjectInfo(loaded).ObjectState);
			Assert.True(context.IsModified(loaded, false));
			// Ann goes back to Inserted but stays marked for deletion, and she is not persisted
			// again.
			Assert.Equal(ObjectStates.Inserted, first.GetObjectInfo(ann).ObjectState);
			Assert.True(first.GetObjectInfo(ann).MarkedForDeletion);

			context.PersistChanges(bob, PersistDepths.Flat);
			context.PersistChanges(loaded, PersistDepths.Flat);
			// After the rollback Bob is inserted again, so the row is written from his current Age
			// 3.
			Assert.Equal(ObjectStates.Inserted, context.GetObjectInfo(bob).ObjectState);
			Assert.Equal("Ann5,Bob3", Customers(storage));
		}

		[Fact]
		public void MsSqlRollbackToSavePointUndoesLaterRowsAndStates()
		{
			var storage = MsSql();
			var context = new ObjectContext(storage);
			var a = new Item { Id = 1, Name = "A" };
			var b = new Item { Id = 2, Name = "B" };
			var c = new Item { Id = 3, Name = "C" };

			var transaction = Assert.IsType<MsSqlTransaction>(storage.StartTransaction());
			context.PersistChanges(a, PersistDepths.Flat);
			var first = transaction.CreateSavePoint("first");
			a.Name = "A2";
			context.PersistChanges(a, PersistDepths.Flat);
			transaction.CreateSavePoint("second");
			context.PersistChanges(b, PersistDepths.Flat);
			// This undoes the rename to A2 and Item B, but not the insert of A made before the
			// save point.
			transaction.Rollback(first);

			Assert.Equal("A", Items(storage));
			Assert.Equal(ObjectStates.Inserted, context.GetObjectInfo(a).ObjectState);
			// The object still holds "A2", so it counts as modified although its state is Inserted
			// again.
			Assert.True(context.IsModified(a, false));
			Assert.Equal(ObjectStates.None, context.GetObjectInfo(b).ObjectState);
			((System.Data.SqlClient.SqlTransaction)transaction.InnerTransaction).Save("outside");
			transaction.Rollback("outside");

			context.PersistChanges(b, PersistDepths.Flat);
			context.PersistChanges(c, PersistDepths.Flat);
			storage.Commit();
			// A was never persisted after the rollback, so the stored name stays "A".
			Assert.Equal("A,B,C", Items(storage));
			Assert.Equal(ObjectStates.Inserted, context.GetObjectInfo(b).ObjectState);
		}

		[Fact]
		public void MsSqlAutoNumbersAndSavePointsOracleClosesOnFailure()
		{
			var storage = new MsSqlStorage("Data Source=" + Db.NewFile());
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE Customer (Id INTEGER PRIMARY KEY, Name TEXT, Age INTEGER)"));
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER, Total NUMERIC)"));
			var context = new ObjectContext(storage);
			var ann = new Customer { Name = "Ann" };
			var bob = new Customer { Name = "Bob" };
			ann.Orders.Add(new Order());
			ann.Orders.Add(new Order());
			bob.Orders.Add(new Order());
			context.PersistChanges(ann, PersistDepths.FullObjectGraph);
			context.PersistChanges(bob, PersistDepths.FullObjectGraph);
			bob.Name = "Bo";
			context.PersistChanges(bob, PersistDepths.Flat);
			// Customers get auto-numbers 1 and 2 in persist order, and their orders carry those
			// ids.
			Assert.Equal("1,1,2", string.Join(",", new ObjectContext(storage).GetObjectSet<Order>(new ObjectQuery<Order>("SortBy Id")).Select(o => o.CustomerId)));

			var transaction = (MsSqlTransaction)storage.StartTransaction();
			var cy = new Customer { Name = "Cy" };
			context.PersistChanges(cy, PersistDepths.Flat);
			var point = transaction.CreateSavePoint("p");
			cy.Age = 1;
			context.PersistChanges(cy, PersistDepths.Flat);
			transaction.Rollback(point);
			context.PersistChanges(cy, PersistDepths.Flat);
			// The same save point can be rolled back to a second time.
			transaction.Rollback(point);
			Assert.Equal(ObjectStates.Inserted, context.GetObjectInfo(cy).ObjectState);
			context.PersistChanges(cy, PersistDepths.Flat);
			storage.Commit();
			// Ann and Bo never had an age set, so they read as 0.
			Assert.Equal("Ann0,Bo0,Cy1", Customers(storage));

			var oracle = new LastConnection();
			Assert.Throws<StorageException>(() => oracle.ExecuteCommand(new SqlQuery("DELETE FROM Nothing")));
			// The connection the Oracle storage opened for the failed command must end up closed.
			Assert.Equal(ConnectionState.Closed, oracle.Last.State);
		}

		[Fact]
		public void NullColumnLoadsAsDefaultOrNull()
		{
			var storage = MsSql();
			storage.ExecuteCommand(new SqlQuery("INSERT INTO Item (Id, Name, Qty, Rank) VALUES (1, NULL, NULL, NULL)"));
			var item = new ObjectContext(storage).GetObject<Item>(new ObjectQuery<Item>("Id = {0}", 1L));
			// NULL columns override the initializers: a string becomes null, an int becomes 0 and
			// an int? becomes null.
			Assert.Null(item.Name);
			Assert.Equal(0, item.Qty);
			Assert.Null(item.Rank);
			// A non-null value passes through ResolveStorageNullValue unchanged.
			Assert.Equal(4, storage.ResolveStorageNullValue(4, typeof(int)));
		}
	}
}
