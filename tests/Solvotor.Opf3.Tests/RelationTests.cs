/*
 * These tests cover relation holders between customers and orders and a many-to-many between
 * students and courses through the RLink table. They check persist depth, loading on first read,
 * holder conditions narrowed to the parent, invalidation, the populate helper, choosing the child
 * type per record, relation notifications and child-first persisting. Storage() creates the tables
 * and one sequence per auto-numbered table. ROrders.CustomerId is NOT NULL and references
 * RCustomer, so an order cannot be written before its customer has an id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages.Oracle;
using Xunit;

namespace Solvotor.Opf3.Tests.Relations
{
	/// <summary>
	/// Three holders share the Id = CustomerId relation. RelationIsHandled and GetRelatedObject let
	/// a test hand in Supplied instead of loading, and the notification methods log Set's order ids
	/// before and after relations are persisted.
	/// </summary>
	[Persistent("RCustomer")]
	public class RCustomer : IRelationsPopulateHelper, IRelationsNotification
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		/// <summary>
		/// The relation pairs the parent's Id with the child's CustomerId; the persisting tests
		/// expect CustomerId to be filled from the parent.
		/// </summary>
		[Relation("Id = CustomerId")]
		public ObjectSetHolder<ROrder> Set { get; } = new ObjectSetHolder<ROrder>();

		[Relation("Id = CustomerId")]
		public ObjectListHolder<ROrder> List { get; } = new ObjectListHolder<ROrder>(new List<ROrder>());

		/// <summary>
		/// The extra conditions must be bracketed as a whole before the parent narrowing is added,
		/// or the Or would let other customers' orders in.
		/// </summary>
		[Relation("Id = CustomerId")]
		public ObjectSetHolder<ROrder> Odd { get; } = new ObjectSetHolder<ROrder>("Total < {0} Or Total > {1}", 2m, 10m);

		public ObjectSet<ROrder> Supplied;
		public List<string> Log = new List<string>();

		public bool RelationIsHandled(string name, RelationInformation info)
		{
			// Only when Supplied is set, the relation is not Odd, and the request is for this
			// customer; in every other case the holder loads from storage.
			return Supplied != null && name != "Odd" && info.Parent == this;
		}

		public object GetRelatedObject(string name, RelationInformation info)
		{
			return Supplied;
		}

		public void OnBeforeRelationsPersist(RelationsNotificationEventArgs e)
		{
			// Runs before the children are written, so a new order still logs id 0.
			Log.Add(string.Join(",", Set.Value.Select(o => o.Id)));
		}

		public void OnAfterRelationsPersist(RelationsNotificationEventArgs e)
		{
			// Runs after the children are written, so the logged ids are the ones just assigned.
			Log.Add(string.Join(",", Set.Value.Select(o => o.Id)));
		}
	}

	[Persistent("ROrders")]
	public class ROrder
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("CustomerId")]
		public long CustomerId { get; set; }

		[Field("Total")]
		public decimal Total { get; set; }

		/// <summary>
		/// ChildFirst writes the owner customer before the order, so its id can fill CustomerId.
		/// </summary>
		[Relation("CustomerId = Id", PersistRelationship = PersistRelationships.ChildFirst)]
		public ObjectListHolder<RCustomer> Owner { get; } = new ObjectListHolder<RCustomer>(new List<RCustomer>());
	}

	/// <summary>
	/// Has no mapping of its own; it is only chosen by a FetchingStorageRecord handler.
	/// </summary>
	public class RBigOrder : ROrder
	{
	}

	[Persistent("RStudent")]
	public class RStudent
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		/// <summary>
		/// WeakPersistent names RLink as the link table: this side's Id matches StudentId and the
		/// course's Id matches CourseId.
		/// </summary>
		[Relation("Id = StudentId", WeakPersistent = typeof(RLink), WeakRelatedProperties = "Id = CourseId")]
		public ObjectSetHolder<RCourse> Courses { get; } = new ObjectSetHolder<RCourse>();
	}

	[Persistent("RCourse")]
	public class RCourse
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Title")]
		public string Title { get; set; }

		/// <summary>
		/// The mirror of Students on RStudent, so the same RLink rows load from either side.
		/// </summary>
		[Relation("Id = CourseId", WeakPersistent = typeof(RLink), WeakRelatedProperties = "Id = StudentId")]
		public ObjectListHolder<RStudent> Students { get; } = new ObjectListHolder<RStudent>(new ObjectSet<RStudent>());
	}

	[Persistent("RLink")]
	public class RLink
	{
		/// <summary>
		/// Both columns together form the identifier and neither is auto-numbered; they are filled
		/// from the linked objects.
		/// </summary>
		[Field("StudentId", Identifier = true)]
		public long StudentId { get; set; }

		[Field("CourseId", Identifier = true)]
		public long CourseId { get; set; }
	}

	public class RelationTests
	{
		private static OracleStorage Storage()
		{
			OracleStorage s = new OracleStorage("Data Source=" + Db.NewFile());
			foreach (string sql in new[] {
				"CREATE TABLE RCustomer (Id INTEGER PRIMARY KEY, Name TEXT)",
				"CREATE TABLE ROrders (Id INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES RCustomer(Id), Total NUMERIC)",
				"CREATE TABLE RStudent (Id INTEGER PRIMARY KEY, Name TEXT)",
				"CREATE TABLE RCourse (Id INTEGER PRIMARY KEY, Title TEXT)",
				"CREATE TABLE RLink (StudentId INTEGER, CourseId INTEGER, PRIMARY KEY (StudentId, CourseId))",
				"CREATE SEQUENCE RCustomerSequence", "CREATE SEQUENCE ROrdersSequence",
				"CREATE SEQUENCE RStudentSequence", "CREATE SEQUENCE RCourseSequence" })
				s.ExecuteCommand(new SqlQuery(sql));
			return s;
		}

		private static T One<T>(ObjectContext x, long id)
		{
			return x.GetObject<T>(new ObjectQuery<T>("Id = {0}", id));
		}

		private static int Count<T>(OracleStorage s, string conditions, params object[] p)
		{
			// Uses a new context each time, so the rows are counted as they are in storage.
			return new ObjectContext(s).GetObjectSet<T>(new ObjectQuery<T>(conditions, p)).Count;
		}

		private static RCustomer Saved(OracleStorage s, params decimal[] totals)
		{
			RCustomer c = new RCustomer { Name = "Ann" };
			foreach (decimal t in totals)
				c.Set.Value.Add(new ROrder { Total = t });
			// FirstLevel writes the customer and its orders, but not the orders' own relations.
			new ObjectContext(s).PersistChanges(c, PersistDepths.FirstLevel);
			return c;
		}

		private static decimal[] Totals(IEnumerable<ROrder> orders)
		{
			// Totals are sorted so that comparisons do not depend on load order.
			return orders.Select(o => o.Total).OrderBy(t => t).ToArray();
		}

		[Fact]
		public void HoldersPersistChildrenByDepthAndLoadThemOnFirstRead()
		{
			OracleStorage s = Storage();
			ObjectContext ctx = new ObjectContext(s);
			RCustomer c = new RCustomer { Name = "Ann" };
			RCustomer grand = new RCustomer { Name = "Grand" };
			c.Set.Value.Add(new ROrder { Total = 5 });
			c.List.Value.Add(new ROrder { Total = 12 });
			c.Set.Value[0].Owner.Value.Add(grand);
			c.List.Value[0].Owner.Value.Add(grand);
			// Flat writes only the customer, so no order rows exist yet.
			ctx.PersistChanges(c, PersistDepths.Flat);
			Assert.Equal(0, Count<ROrder>(s, "CustomerId = {0}", c.Id));
			// FirstLevel writes the orders of both holders and sets their CustomerId, but goes no
			// deeper: the owner "Grand" keeps Id 0.
			ctx.PersistChanges(c, PersistDepths.FirstLevel);
			Assert.Equal(0, grand.Id);
			Assert.All(c.Set.Value.Concat(c.List.Value), o => Assert.Equal(c.Id, o.CustomerId));

			RCustomer back = One<RCustomer>(new ObjectContext(s), c.Id);
			// Both holders share one relation, so each reloaded holder sees the orders added
			// through either of them.
			Assert.Equal(new[] { 5m, 12m }, Totals(back.Set.Value));
			Assert.Equal(new[] { 5m, 12m }, Totals(back.List.Value));
		}

		[Fact]
		public void OrderRemovedFromSetIsDeleted()
		{
			OracleStorage s = Storage();
			RCustomer c = Saved(s, 5, 7);
			ObjectContext x = new ObjectContext(s);
			RCustomer back = One<RCustomer>(x, c.Id);
			// Removing an order from a loaded set and persisting the graph deletes its row.
			back.Set.Value.Remove(back.Set.Value.First(o => o.Total == 5));
			x.PersistChanges(back, PersistDepths.FullObjectGraph);
			Assert.Equal(new[] { 7m }, Totals(One<RCustomer>(new ObjectContext(s), c.Id).Set.Value));
		}

		[Fact]
		public void HolderConditionsAreGroupedAndNarrowedToParent()
		{
			OracleStorage s = Storage();
			// This customer has totals 1, 5 and 20, and another has 1 and 30. Odd must return 1
			// and 20: 5 fails the condition, and the other customer's rows fail the parent
			// narrowing.
			RCustomer c = Saved(s, 1, 5, 20);
			Saved(s, 1, 30);
			Assert.Equal(new[] { 1m, 20m }, Totals(One<RCustomer>(new ObjectContext(s), c.Id).Odd.Value));
		}

		[Fact]
		public void InvalidateReloadsOnNextRead()
		{
			OracleStorage s = Storage();
			RCustomer back = One<RCustomer>(new ObjectContext(s), Saved(s, 5).Id);
			Assert.Single(back.Set.Value);
			Assert.Single(back.List.Value);
			// The first reads above loaded and kept the orders, so this update stays unseen until
			// Invalidate.
			s.ExecuteCommand(new SqlQuery("UPDATE ROrders SET Total = 9"));
			Assert.Equal(5m, back.Set.Value[0].Total);
			Assert.Equal(5m, back.List.Value[0].Total);
			back.Set.Invalidate();
			back.List.Invalidate();
			// After Invalidate the next read loads again and sees 9.
			Assert.Equal(9m, back.Set.Value[0].Total);
			Assert.Equal(9m, back.List.Value[0].Total);
		}

		[Fact]
		public void PopulateHelperSuppliesHandledRelationsOnly()
		{
			OracleStorage s = Storage();
			RCustomer back = One<RCustomer>(new ObjectContext(s), Saved(s, 1).Id);
			// Set after loading but before the holders are first read; both Set and List return
			// this very instance.
			back.Supplied = new ObjectSet<ROrder> { new ROrder { Total = 99 } };
			Assert.Same(back.Supplied, back.Set.Value);
			Assert.Same(back.Supplied, back.List.Value);
			// Odd is refused by RelationIsHandled, so it loads the stored order with total 1.
			Assert.Equal(new[] { 1m }, Totals(back.Odd.Value));
		}

		[Fact]
		public void FetchingStorageRecordPicksChildType()
		{
			OracleStorage s = Storage();
			RCustomer back = One<RCustomer>(new ObjectContext(s), Saved(s, 5, 20).Id);
			// The handler is attached before the first read; a row with Total 20 gets the type
			// RBigOrder and a row with Total 5 keeps ROrder.
			back.Set.FetchingStorageRecord += (sender, e) =>
			{
				if (Convert.ToDecimal(e.DataRecord["Total"]) > 10)
					e.PersistentType = typeof(RBigOrder);
			};
			Assert.Equal(new[] { typeof(ROrder), typeof(RBigOrder) }, back.Set.Value.OrderBy(o => o.Total).Select(o => o.GetType()));
		}

		[Fact]
		public void RelationsNotificationRunsAroundPersistingRelations()
		{
			OracleStorage s = Storage();
			ObjectContext ctx = new ObjectContext(s);
			RCustomer c = new RCustomer { Name = "Ann" };
			c.Set.Value.Add(new ROrder { Total = 1 });
			// A Flat persist triggers no relation notifications, so the log gets exactly two
			// entries, both from the FirstLevel call.
			ctx.PersistChanges(c, PersistDepths.Flat);
			ctx.PersistChanges(c, PersistDepths.FirstLevel);
			Assert.Equal(new[] { "0", c.Set.Value[0].Id.ToString() }, c.Log);
		}

		[Fact]
		public void ChildFirstPersistsOwnerBeforeOrderAndSetsItsMember()
		{
			OracleStorage s = Storage();
			ROrder o = new ROrder { Total = 3 };
			RCustomer d = new RCustomer { Name = "Dan" };
			o.Owner.Value.Add(d);
			// Persisting the order saves Dan first because of ChildFirst; the stored order then
			// points at Dan's new id.
			new ObjectContext(s).PersistChanges(o, PersistDepths.FirstLevel);
			Assert.NotEqual(0, d.Id);
			Assert.Equal(d.Id, One<ROrder>(new ObjectContext(s), o.Id).CustomerId);
		}

		[Fact]
		public void ManyToManyLinksAreWrittenLoadedAndDeleted()
		{
			OracleStorage s = Storage();
			ObjectContext ctx = new ObjectContext(s);
			RCourse math = new RCourse { Title = "Math" };
			RStudent ann = new RStudent { Name = "Ann" };
			RStudent bob = new RStudent { Name = "Bob" };
			ann.Courses.Value.Add(math);
			ann.Courses.Value.Add(new RCourse { Title = "Art" });
			bob.Courses.Value.Add(math);
			// Math is shared: Ann's persist writes it and two links, and Bob's persist adds one
			// more link to it.
			ctx.PersistChanges(ann, PersistDepths.FirstLevel);
			ctx.PersistChanges(bob, PersistDepths.FirstLevel);

			ObjectContext x = new ObjectContext(s);
			RStudent ann2 = One<RStudent>(x, ann.Id);
			Assert.Equal(new[] { "Art", "Math" }, ann2.Courses.Value.Select(t => t.Title).OrderBy(t => t));
			RCourse math2 = One<RCourse>(x, math.Id);
			Assert.Equal(new[] { "Ann", "Bob" }, math2.Students.Value.Select(t => t.Name).OrderBy(t => t));
			// Adding Cy from the course side writes a third link for Math.
			math2.Students.Value.Add(new RStudent { Name = "Cy" });
			x.PersistChanges(math2, PersistDepths.FirstLevel);
			Assert.Equal(3, Count<RLink>(s, "CourseId = {0}", math.Id));
			// Cy was appended last, at index 2; removing him and persisting deletes his link, and
			// the course then counts as unmodified.
			math2.Students.Value.RemoveAt(2);
			x.PersistChanges(math2, PersistDepths.FirstLevel);
			Assert.False(x.IsModified(math2, true));
			math2.Students.Invalidate();
			// Invalidating the holder does not mark the course as modified.
			Assert.False(x.IsModified(math2, true));

			ann2.Courses.Value.Remove(ann2.Courses.Value.First(t => t.Title == "Art"));
			x.PersistChanges(ann2, PersistDepths.FirstLevel);
			Assert.Equal(1, Count<RLink>(s, "StudentId = {0}", ann.Id));
			x.MarkForDeletion(ann2);
			// Deleting the student also removes her remaining RLink row.
			x.PersistChanges(ann2, PersistDepths.FirstLevel);
			Assert.Equal(0, Count<RLink>(s, "StudentId = {0}", ann.Id));
		}

		[Fact]
		public void UnreadManyToManyListKeepsItsLinks()
		{
			OracleStorage s = Storage();
			RStudent ann = new RStudent { Name = "Ann" };
			ann.Courses.Value.Add(new RCourse { Title = "Math" });
			new ObjectContext(s).PersistChanges(ann, PersistDepths.FullObjectGraph);
			ObjectContext x = new ObjectContext(s);
			// The course's Students holder is never read before this FirstLevel persist, and the
			// existing link must survive.
			x.PersistChanges(One<RCourse>(x, ann.Courses.Value[0].Id), PersistDepths.FirstLevel);
			Assert.Equal(1, Count<RLink>(s, "StudentId = {0}", ann.Id));
		}
	}
}
