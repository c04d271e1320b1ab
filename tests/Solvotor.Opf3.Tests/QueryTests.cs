/*
 * These tests run OPath conditions through ObjectQuery against an OracleStorage on a new database
 * file. They compare returned identifiers to check comparison operators, null parameters, grouping
 * and SortBy, and they check parser errors, identifier-based insert, update, delete and load, and
 * raw SqlQuery placeholders. Storage() creates the QPerson table and a sequence starting at 7, so
 * persons receive ids 7, 8, 9… in insert order.
 */
using System.Linq;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Query.OPathParser;
using Solvotor.Opf3.Storages.Oracle;
using Xunit;

namespace Solvotor.Opf3.Tests.Queries
{
	/// <summary>
	/// Id is an auto-number identifier filled on insert; Age is nullable so a row can hold NULL.
	/// </summary>
	[Persistent("QPerson")]
	public class Person
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		[Field("Age")]
		public int? Age { get; set; }
	}

	/// <summary>
	/// Read from a SqlQuery whose single result column is aliased N.
	/// </summary>
	[Persistent("QTally")]
	public class Tally
	{
		[Field("N")]
		public long N { get; set; }
	}

	public class QueryTests
	{
		private static OracleStorage Storage()
		{
			OracleStorage storage = new OracleStorage("Data Source=" + Db.NewFile());
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE QPerson (Id INTEGER PRIMARY KEY, Name TEXT, Age INTEGER)"));
			// Every expected id below assumes the first insert gets 7 from this sequence.
			storage.ExecuteCommand(new SqlQuery("CREATE SEQUENCE QPersonSequence START WITH 7"));
			return storage;
		}

		private static long[] Ids(ObjectContext context, string conditions, params object[] parameters)
		{
			// Returns ids in the order the query yields them, so SortBy clauses are checked by
			// sequence equality.
			return context.GetObjectSet<Person>(new ObjectQuery<Person>(conditions, parameters)).Select(p => p.Id).ToArray();
		}

		[Fact]
		public void ObjectQueryFiltersAndSorts()
		{
			ObjectContext context = new ObjectContext(Storage());
			// Inserted in this order they get ids 7 (Ann 30), 8 (Bob 12), 9 (Cid 40), 10 (Dan,
			// null age) and 11 (Ann 15).
			foreach (var (name, age) in new (string, int?)[] { ("Ann", 30), ("Bob", 12), ("Cid", 40), ("Dan", null), ("Ann", 15) })
				context.PersistChanges(new Person { Name = name, Age = age }, PersistDepths.Flat);

			// "<> 30" gives 8,9,11, leaving out Dan's NULL. A null parameter turns "= {0}" into a
			// match on Dan (10) and "<> {0}" into every non-null age. "Age > Id" compares two
			// columns: 12>8, 15>11, 30>7 and 40>9 all hold.
			var cases = new (string, object[], long[])[]
			{
				("Age = {0}", new object[] { 30 }, new long[] { 7 }),
				("Age <> {0} SortBy Id", new object[] { 30 }, new long[] { 8, 9, 11 }),
				("Age != {0} SortBy Id Desc", new object[] { 30 }, new long[] { 11, 9, 8 }),
				("Age < {0} SortBy Id", new object[] { 30 }, new long[] { 8, 11 }),
				("Age <= {0} SortBy Id", new object[] { 30 }, new long[] { 7, 8, 11 }),
				("Age > {0} SortBy Id", new object[] { 12 }, new long[] { 7, 9, 11 }),
				("Age >= {0} SortBy Id", new object[] { 12 }, new long[] { 7, 8, 9, 11 }),
				("Name Like {0} SortBy Id", new object[] { "A%" }, new long[] { 7, 11 }),
				("Age = {0}", new object[] { null }, new long[] { 10 }),
				("Age <> {0} SortBy Age Desc", new object[] { null }, new long[] { 9, 7, 11, 8 }),
				("Age > Id SortBy Age", new object[0], new long[] { 8, 11, 7, 9 }),
				("Name = {0} And (Age > {1} Or Age < {2}) SortBy Age Desc", new object[] { "Ann", 20, 18 }, new long[] { 7, 11 }),
				("(Name = {0} Or Name = {1}) And Age > {2} SortBy Id", new object[] { "Bob", "Cid", 20 }, new long[] { 9 }),
				("SortBy Name Desc, Age", new object[0], new long[] { 10, 9, 8, 11, 7 }),
			};
			// Each side is prefixed with its condition text so that a failing case names itself.
			foreach (var (conditions, parameters, expected) in cases)
				Assert.Equal(conditions + ": " + string.Join(",", expected), conditions + ": " + string.Join(",", Ids(context, conditions, parameters)));
		}

		[Fact]
		public void BadOPathGivesTokenAndText()
		{
			ObjectContext context = new ObjectContext(Storage());
			// The exception must carry the exact offending token (the unknown property, or the
			// unclosed parenthesis) and the whole OPath text.
			foreach (var (oPath, token) in new[] { ("Age > {0} Or Height > {0}", "Height"), ("Name = {1} And (Age > {0}", "(") })
			{
				OPathException e = Assert.Throws<OPathException>(() => Ids(context, oPath, 1, "x"));
				Assert.Equal(token, e.Token);
				Assert.Equal(oPath, e.OPath);
			}
		}

		[Fact]
		public void ObjectIsInsertedUpdatedAndDeletedAndLoadedByIdentifier()
		{
			OracleStorage storage = Storage();
			ObjectContext context = new ObjectContext(storage);
			Person ann = new Person { Name = "Ann", Age = 30 };
			Person bob = new Person { Name = "Bob" };
			context.PersistChanges(ann, PersistDepths.Flat);
			context.PersistChanges(bob, PersistDepths.Flat);
			// PersistChanges writes the sequence values back into the objects' Id properties.
			Assert.Equal(new long[] { 7, 8 }, new[] { ann.Id, bob.Id });

			bob.Age = 41;
			context.PersistChanges(bob, PersistDepths.Flat);
			// A second context loads by identifier from a template Person that carries only Id 8.
			Person back = new ObjectContext(storage).GetObject<Person>(Expression.CreateLoadExpression(new Person { Id = 8 }));
			Assert.Equal(("Bob", 41), (back.Name, back.Age));

			context.MarkForDeletion(bob);
			context.PersistChanges(bob, PersistDepths.Flat);
			// After the deletion is persisted, loading by the same identifier returns null.
			Assert.Null(context.GetObject<Person>(Expression.CreateLoadExpression(bob)));
			Assert.Equal("Ann", context.GetObject<Person>(Expression.CreateLoadExpression(ann)).Name);
		}

		[Fact]
		public void SqlQueryCreatesTableAndReadsCount()
		{
			OracleStorage storage = Storage();
			storage.ExecuteCommand(new SqlQuery("CREATE TABLE QTag (Score INTEGER, Name TEXT)"));
			foreach (var (name, score) in new[] { ("a", 1), ("a", 5), ("b", 5) })
				storage.ExecuteCommand(new SqlQuery("INSERT INTO QTag (Score, Name) VALUES ({1}, {0})", name, score));

			// Only the row ("a", 5) has name a and score above 2, so the count aliased N is 1.
			Tally tally = new ObjectContext(storage).GetObject<Tally>(new SqlQuery("SELECT COUNT(*) AS N FROM QTag WHERE Name = {0} AND Score > {1}", "a", 2));
			Assert.Equal(1, tally.N);
		}
	}
}
