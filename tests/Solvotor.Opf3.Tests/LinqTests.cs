/*
 * Tests LINQ queries from GetPersistents: the SQL text produced, filtering, sorting, joins,
 * projections, QueryUtility helpers, captured values turned into parameters, method handlers,
 * RemoveAll and Take. Context registers LinqQueryCommandBuilder on the storage and seeds two
 * tables, so every test starts from the same four people and three pets. Bang and Caps come from
 * the context tests to show that parameters pass through storage and user-type conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Solvotor.Opf3.Linq;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Storages;
using Solvotor.Opf3.Storages.MsSql;
using Solvotor.Opf3.Storages.Oracle;
using Solvotor.Opf3.Tests.Context;
using Xunit;

namespace Solvotor.Opf3.Tests.Linq
{
	[Persistent("LqPerson")]
	public class LqPerson
	{
		[Field("Id", Identifier = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		[Field("Age")]
		public int Age { get; set; }

		[Field("Born")]
		public DateTime Born { get; set; }
	}

	[Persistent("LqPet")]
	public class LqPet
	{
		[Field("Id", Identifier = true)]
		public long Id { get; set; }

		[Field("OwnerId")]
		public long OwnerId { get; set; }

		[Field("Kind")]
		public string Kind { get; set; }
	}

	/// <summary>
	/// Maps the same table as LqPerson but reads Name through Caps, so comparisons use Caps'
	/// conversion.
	/// </summary>
	[Persistent("LqPerson")]
	public class LqCaps
	{
		[Field("Id", Identifier = true)]
		public long Id { get; set; }

		[Field("Name")]
		public Caps Name { get; set; }
	}

	public class LinqTests
	{
		private static ObjectContext Context(SqlStorageBase storage)
		{
			storage.StorageCommandBuilders.Add(new LinqQueryCommandBuilder());
			// Seeds Ann and Dana aged 30, Bob 40, and an unnamed person 4 aged 50; Ann owns a cat
			// and a dog, Bob a cat, and the others own none.
			foreach (string sql in new[] {
				"CREATE TABLE LqPerson (Id INTEGER PRIMARY KEY, Name TEXT, Age INTEGER, Born TEXT)",
				"INSERT INTO LqPerson VALUES (1, 'Ann', 30, '2000-03-01 00:00:00'), (2, 'Bob', 40, '1990-06-01 00:00:00'), (3, 'Dana', 30, '1980-01-01 00:00:00'), (4, NULL, 50, '1970-01-01 00:00:00')",
				"CREATE TABLE LqPet (Id INTEGER PRIMARY KEY, OwnerId INTEGER, Kind TEXT)",
				"INSERT INTO LqPet VALUES (1, 1, 'cat'), (2, 1, 'dog'), (3, 2, 'cat')" })
				storage.ExecuteCommand(new SqlQuery(sql));
			return new ObjectContext(storage);
		}

		private static ObjectContext Oracle()
		{
			return Context(new OracleStorage("Data Source=" + Db.NewFile()));
		}

		private static string Names(IEnumerable<LqPerson> persons)
		{
			// A null Name joins as empty, so results that include person 4 end with a comma, as in
			// "Bob,".
			return string.Join(",", persons.Select(p => p.Name));
		}

		[Fact]
		public void WhereAndOrderingFilterAndSortWithoutChangingTheSource()
		{
			var ctx = Oracle();
			int max = 45;
			// The captured local becomes parameter :p0 and "!= null" becomes "is not null";
			// nothing runs until the query is enumerated.
			var young = ctx.GetPersistents<LqPerson>().Where(p => p.Age < max && p.Name != null);
			Assert.Equal("SELECT LqPerson.* FROM LqPerson WHERE ((LqPerson.Age < :p0) and (LqPerson.Name is not null))", young.ToString());
			// Age ascending, then Name descending, orders Dana and Ann (both 30) before Bob (40).
			Assert.Equal("Dana,Ann,Bob", Names(young.OrderBy(p => p.Age).ThenByDescending(p => p.Name)));
			Assert.Equal("Bob,Ann,Dana", Names(young.OrderByDescending(p => p.Age).ThenBy(p => p.Name)));
			// Adding Where to young narrows a new query; young itself is reused unchanged
			// afterwards.
			Assert.Equal("Ann", Names(young.Where(p => p.Id < 2)));
			Assert.Equal(4, Assert.Single(ctx.GetPersistents<LqPerson>().Where(p => p.Name == null)).Id);
			Assert.Equal(4, ctx.GetPersistents<LqPerson>().Count());
		}

		[Fact]
		public void ResultsAreReadThroughEveryEntryPoint()
		{
			var q = Oracle().GetPersistents<LqPerson>().Where(p => p.Age == 40);
			Assert.Equal("Bob", q.GetObject().Name);
			Assert.Equal("Bob", q.First().Name);
			Assert.Equal("Bob", Assert.Single(q.GetObjectSet()).Name);
			using (var reader = q.GetObjectReader())
			{
				Assert.True(reader.Read());
				Assert.Equal(new DateTime(1990, 6, 1), reader.Current.Born);
				Assert.False(reader.Read());
			}
			// Only Bob (Id 2) is aged 40, so Id > 2 leaves nothing: FirstOrDefault gives null
			// while First throws.
			var none = q.Where(p => p.Id > 2);
			Assert.Null(none.FirstOrDefault());
			Assert.Throws<InvalidOperationException>(() => none.First());
		}

		[Fact]
		public void JoinAndLeftJoinCombineRows()
		{
			var ctx = Oracle();
			var people = ctx.GetPersistents<LqPerson>();
			var pets = ctx.GetPersistents<LqPet>();
			var inner = from p in people
				join x in pets on p.Id equals x.OwnerId
				select new { p.Name, x.Kind };
			// Rows are sorted in memory because the SQL sets no order; only people who own pets
			// appear.
			Assert.Equal("Ann:cat,Ann:dog,Bob:cat", string.Join(",", inner.ToArray().Select(r => r.Name + ":" + r.Kind).OrderBy(s => s)));
			var left = from p in people
				join x in pets on p.Id equals x.OwnerId into g
				from x in g.DefaultIfEmpty()
				select new { p.Name, x.Kind };
			Assert.Contains("LEFT OUTER JOIN LqPet ON LqPerson.Id = LqPet.OwnerId", left.ToString());
			// People without pets come back with a null Kind; person 4 has no name either, so its
			// row is ":" and sorts first.
			Assert.Equal(":,Ann:cat,Ann:dog,Bob:cat,Dana:", string.Join(",", left.ToArray().Select(r => r.Name + ":" + r.Kind).OrderBy(s => s)));
		}

		[Fact]
		public void SelectProjectsAggregatesFieldsAndArithmetic()
		{
			var people = Oracle().GetPersistents<LqPerson>();
			// Ages under 45 are 30, 40 and 30, giving max 40, min 30 and count 3.
			var stats = people.Where(p => p.Age < 45).Select(p => new { Oldest = QueryUtility.Max(p.Age), Youngest = QueryUtility.Min(p.Age), Number = QueryUtility.Count(p.Id) }).First();
			Assert.Equal(new { Oldest = 40L, Youngest = 30L, Number = 3L }, stats);
			// Field by type and by entity name both name the Age and Name columns, so Bob's row
			// yields Next = 41.
			var bob = people.Where(p => QueryUtility.Field<int>(typeof(LqPerson), "Age") == 40)
				.Select(p => new { Who = QueryUtility.Field<string>("LqPerson", "Name"), Next = p.Age + 1 }).Single();
			Assert.Equal(new { Who = "Bob", Next = 41 }, bob);
		}

		[Fact]
		public void QueryUtilityConditionsAndStringMethodsFilter()
		{
			var people = Oracle().GetPersistents<LqPerson>().OrderBy(p => p.Id);
			// Both ends are inclusive: Ann, born exactly on the upper bound, is kept, while Dana
			// falls before 1985.
			Assert.Equal("Ann,Bob", Names(people.Where(p => QueryUtility.Between(p.Born, new DateTime(1985, 1, 1), new DateTime(2000, 3, 1)))));
			// Dana's zero-length period sits on the range's start day and is expected to be left
			// out.
			Assert.Equal("Ann,Bob", Names(people.Where(p => QueryUtility.Overlaps(p.Born, p.Born, new DateTime(1980, 1, 1), new DateTime(2000, 3, 2)))));
			Assert.Equal("Bob,", Names(people.Where(p => QueryUtility.In(p.Age, 40, 50))));
			object[] ages = { 30 };
			Assert.Equal("Ann,Dana", Names(people.Where(p => QueryUtility.In(p.Age, ages))));
			object[] noAges = { };
			// An empty list matches no row and writes no empty "()" into the SQL.
			Assert.Empty(people.Where(p => QueryUtility.In(p.Age, noAges)));
			Assert.DoesNotContain("()", people.Where(p => QueryUtility.In(p.Age, noAges)).ToString());
			Assert.Equal("Bob", Names(people.Where(p => p.Name.Contains("o"))));
			Assert.Equal("Ann", Names(people.Where(p => p.Name.StartsWith("A"))));
			string end = "n";
			Assert.Equal("Ann", Names(people.Where(p => p.Name.EndsWith(end))));
			// The unnamed row is excluded too, as the negated match does not select a null Name.
			Assert.Equal("Bob,Dana", Names(people.Where(p => !p.Name.StartsWith("A"))));
			string none = null;
			// A null argument is rejected with NotSupportedException when the query runs.
			Assert.Throws<NotSupportedException>(() => people.Where(p => p.Name.Contains(none)).GetObjectSet());
		}

		private static int MaxAge = 35;

		[Fact]
		public void CapturedStaticAndLeftValuesBecomeConvertedParameters()
		{
			var ctx = Oracle();
			var people = ctx.GetPersistents<LqPerson>().OrderBy(p => p.Id);
			var f = new { MinAge = 35, Prefix = "B", Ages = new object[] { 40 } };
			var ann = new LqPerson { Id = 1 };
			Assert.Equal("Bob,", Names(people.Where(p => p.Age > f.MinAge)));
			// A member of a local object (ann.Id = 1) becomes a parameter, matching Ann's two
			// pets.
			Assert.Equal(2, ctx.GetPersistents<LqPet>().Where(x => x.OwnerId == ann.Id).ToArray().Length);
			Assert.Equal("Ann,Dana", Names(people.Where(p => p.Age < MaxAge)));
			Assert.Equal("Bob", Names(people.Where(p => p.Name.StartsWith(f.Prefix))));
			Assert.Equal("Bob", Names(people.Where(p => QueryUtility.In(p.Age, f.Ages))));
			Assert.Equal(4, Assert.Single(people.Where(p => null == p.Name)).Id);
			var bang = Context(new Bang("Data Source=" + Db.NewFile()));
			bang.Storage.ExecuteCommand(new SqlQuery("INSERT INTO LqPerson VALUES (5, 'EVE!', 0, '2000-01-01 00:00:00')"));
			// The parameter "EVE" passes through Bang and becomes "EVE!", matching the stored
			// text.
			Assert.Equal(5, Assert.Single(bang.GetPersistents<LqPerson>().Where(p => p.Name == "EVE")).Id);
			var caps = new Caps { V = "eve" };
			// Caps upper-cases "eve" to "EVE" and Bang then appends "!", so the comparison again
			// matches row 5.
			Assert.Equal(5, Assert.Single(bang.GetPersistents<LqCaps>().Where(c => c.Name == caps)).Id);
		}

		/// <summary>
		/// Never executed; it only has meaning inside a query while WithinHandler is registered.
		/// </summary>
		public static bool Within(int value, int low, int high)
		{
			throw new NotSupportedException();
		}

		private sealed class WithinHandler : IMethodHandler
		{
			public bool CanHandle(MethodInfo method, Type type)
			{
				return type == typeof(LinqTests) && method.Name == "Within";
			}

			public string Handle(MethodCallExpression expression, MethodHandlerArgs args)
			{
				// Emits "<value> between <low> and <high>", each argument translated by
				// ProcessExpression.
				return args.ProcessExpression(expression.Arguments[0]) + " between " + args.ProcessExpression(expression.Arguments[1]) + " and " + args.ProcessExpression(expression.Arguments[2]);
			}
		}

		[Fact]
		public void CallersHandlerTranslatesItsMethodAndUntranslatableExpressionsThrow()
		{
			var people = Oracle().GetPersistents<LqPerson>();
			var handler = new WithinHandler();
			// MethodHandlers is static, so the handler is removed in finally to keep other tests
			// unaffected; after removal the same query throws.
			LinqQueryCommandBuilder.MethodHandlers.Add(handler);
			try
			{
				Assert.Equal("Ann,Bob,Dana", Names(people.Where(p => Within(p.Age, 30, 40)).OrderBy(p => p.Name)));
			}
			finally
			{
				LinqQueryCommandBuilder.MethodHandlers.Remove(handler);
			}
			Assert.Throws<NotSupportedException>(() => people.Where(p => Within(p.Age, 30, 40)).GetObjectSet());
			// The null-coalescing operator has no translation, so executing this query throws.
			Assert.Throws<NotSupportedException>(() => people.Where(p => (p.Name ?? "x") == "x").GetObjectSet());
		}

		[Fact]
		public void RemoveAllDeletesOnlyMatchingRows()
		{
			var ctx = Oracle();
			// Deletes Ann and Dana (age 30), leaving Bob and the unnamed person 4.
			ctx.RemoveAll(ctx.GetPersistents<LqPerson>().Where(p => p.Age == 30));
			Assert.Equal("Bob,", Names(ctx.GetPersistents<LqPerson>().OrderBy(p => p.Id)));
			ctx.RemoveAll(ctx.GetPersistents<LqPet>());
			Assert.Empty(ctx.GetPersistents<LqPet>());
		}

		[Fact]
		public void TakeLimitsRowsOnMsSql()
		{
			var people = Context(new MsSqlStorage("Data Source=" + Db.NewFile())).GetPersistents<LqPerson>();
			// MsSqlStorage writes Take as TOP with bracketed names; descending Id among named
			// people then gives Dana, Bob.
			Assert.Equal("SELECT TOP 2 [LqPerson].* FROM [LqPerson]", people.Take(2).ToString());
			Assert.Equal(2, people.Take(2).ToArray().Length);
			Assert.Equal("Dana,Bob", Names(people.Where(p => p.Name != null).OrderByDescending(p => p.Id).Take(2)));
		}
	}
}
