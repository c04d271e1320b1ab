/*
 * Drives ObjectContext end to end against a fresh database per test, covering loading, change
 * tracking, the insert, update and delete cycle, persist depth, rights, hooks, populate helpers,
 * partial persistence, custom types, timestamps and the context factory. The classes at the top
 * are fixtures mostly mapped onto the single Item table, each varying one attribute or interface
 * that a test checks. NewDb builds the schema and seeds rows, and Names reads the table back
 * through a separate context, so assertions compare what was really stored. Noted.Log is static
 * and shared by Noted and Cm, so the hook test replaces it before asserting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Solvotor.Opf3.Caching;
using Solvotor.Opf3.Concurrency;
using Solvotor.Opf3.Concurrency.TimeStamp;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages;
using Solvotor.Opf3.Storages.Oracle;
using Xunit;
using static Solvotor.Opf3.PersistDepths;

namespace Solvotor.Opf3.Tests.Context
{
	/// <summary>
	/// Base fixture; Id is auto-numbered, and the insert test expects the first row saved into an
	/// empty table to get Id 1.
	/// </summary>
	[Persistent("Item")]
	public class Item
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name")]
		public string Name { get; set; }

		[Field("Kind")]
		public long Kind { get; set; }
	}

	/// <summary>
	/// Has no mapping attribute of its own, yet the queries-provider test saves it as an ordinary
	/// Item row; loaders swap it in as the runtime type of a row.
	/// </summary>
	public class BigItem : Item
	{
	}

	/// <summary>
	/// Targets a table NewDb never creates, so inserting it fails in storage; the hook test uses it
	/// to see which callbacks still run on failure.
	/// </summary>
	[Persistent("Missing")]
	public class Lost : Item
	{
	}

	public class Stamped : Item
	{
		/// <summary>
		/// The version column that TimeStampConcurrencyManager checks; the stale-update test
		/// expects 1 after the insert and 2 after one update.
		/// </summary>
		[TimeStamp, Field("Version")]
		public long Version { get; set; }
	}

	/// <summary>
	/// The rights leave out Delete, so persisting a Kept that is marked for deletion throws
	/// NotSupportedException.
	/// </summary>
	[Persistent("Item", Rights = PersistentRights.Load | PersistentRights.Insert | PersistentRights.Update)]
	public class Kept
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		/// <summary>
		/// Written on insert but skipped on update, so renaming "a" to "b" leaves "a" in the row
		/// while the Kind change to 5 is saved.
		/// </summary>
		[Field("Name", PersistBehaviours = PersistBehaviours.DontUpdate)]
		public string Name { get; set; }

		[Field("Kind")]
		public long Kind { get; set; }
	}

	/// <summary>
	/// After a rename that DontUpdate keeps out of the row, the test expects IsModified to be false
	/// once persisted.
	/// </summary>
	[Persistent("Item")]
	public class Tagged
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		[Field("Name", PersistBehaviours = PersistBehaviours.DontUpdate)]
		public string Name { get; set; }
	}

	[Persistent("Item")]
	public class Node
	{
		[Field("Id", Identifier = true, AutoNumber = true)]
		public long Id { get; set; }

		/// <summary>
		/// Stored in the Kind column, so a node's parent link appears as Kind when the table is
		/// read.
		/// </summary>
		[Field("Kind")]
		public long ParentId { get; set; }

		/// <summary>
		/// Persisting children through this relation fills their ParentId with the parent's Id; for
		/// the three-level chain saved in Id order, the ParentIds are 0 (root default), 1 and 2.
		/// </summary>
		[Relation("Id = ParentId")]
		private ObjectSetHolder<Node> _kids = new ObjectSetHolder<Node>();

		public ObjectSet<Node> Kids => this._kids.InnerObject;
	}

	/// <summary>
	/// Logs every notification callback with the object's Name at that moment into the shared
	/// static Log.
	/// </summary>
	public class Noted : Item, IObjectNotification
	{
		/// <summary>
		/// Static, so it collects entries from every Noted instance and from Cm until a test
		/// replaces it.
		/// </summary>
		public static List<string> Log = new List<string>();

		/// <summary>
		/// A null Name concatenates as empty, so a callback that runs before population logs
		/// "BeforePopulated " with a trailing space.
		/// </summary>
		private void L(string s) => Log.Add(s + " " + this.Name);
		public void OnBeforePopulated(ObjectNotificationEventArgs e) => L("BeforePopulated");
		public void OnAfterPopulated(ObjectNotificationEventArgs e) => L("AfterPopulated");
		public void OnBeforeInsert(ObjectNotificationEventArgs e) => L("BeforeInsert");
		public void OnAfterInsert(ObjectNotificationEventArgs e) => L("AfterInsert");
		public void OnBeforeUpdate(ObjectNotificationEventArgs e) => L("BeforeUpdate");
		public void OnAfterUpdate(ObjectNotificationEventArgs e) => L("AfterUpdate");
		public void OnBeforeDelete(ObjectNotificationEventArgs e) => L("BeforeDelete");
		public void OnAfterDelete(ObjectNotificationEventArgs e) => L("AfterDelete");
		public void OnBeforeMarkDeleted(ObjectNotificationEventArgs e) => L("BeforeMark");
		public void OnAfterMarkDeleted(ObjectNotificationEventArgs e) => L("AfterMark");
	}

	/// <summary>
	/// Concurrency manager that logs each callback with a "cm" prefix into Noted.Log and checks
	/// that the event args carry the same ObjectInfo instance the context returns for that object.
	/// </summary>
	public class Cm : IConcurrencyManager
	{
		private void L<T>(string s, T obj, ConcurrencyManagerEventArgs e)
		{
			Assert.Same(e.Context.GetObjectInfo(obj), e.ObjectInfo);
			// T is cast through object to Item, so any object that is not an Item throws
			// InvalidCastException here.
			Noted.Log.Add("cm" + s + " " + ((Item)(object)obj).Name);
		}

		public void OnBeforeUpdate<T>(T obj, ConcurrencyManagerEventArgs e) => L("BeforeUpdate", obj, e);
		public void OnAfterUpdate<T>(T obj, ConcurrencyManagerEventArgs e) => L("AfterUpdate", obj, e);
		public void OnBeforeInsert<T>(T obj, ConcurrencyManagerEventArgs e) => L("BeforeInsert", obj, e);
		public void OnAfterInsert<T>(T obj, ConcurrencyManagerEventArgs e) => L("AfterInsert", obj, e);
		public void OnBeforeDelete<T>(T obj, ConcurrencyManagerEventArgs e) => L("BeforeDelete", obj, e);
		public void OnAfterLoad<T>(T obj, ConcurrencyManagerEventArgs e) => L("AfterLoad", obj, e);
	}

	/// <summary>
	/// One object serves as cache manager, factory, type selector and query provider, so a single
	/// Log shows the order of factory and cache calls during a load.
	/// </summary>
	public class Hooks : ICacheManager, IPersistentFactory, IPersistentTypeSelector, IPersistentQueriesProvider
	{
		public List<string> Log = new List<string>();
		/// <summary>
		/// Null makes GetObjectReader return null; when set, loads return these objects instead of
		/// new ones.
		/// </summary>
		public List<Item> Cached;

		public ObjectReader<T> GetObjectReader<T>(ObjectContext context, IQuery query) => Cached == null ? null : new ObjectReader<T>(Cached.Cast<T>());
		public bool AddPersistentObject(object obj)
		{
			Log.Add("add " + ((Item)obj).Name);
			return true;
		}

		public object CreateInstance(Type type, object[] parameters)
		{
			Log.Add("new " + type.Name);
			return Activator.CreateInstance(type);
		}

		/// <summary>
		/// Equals on the boxed value matches only a long 1. Rows with Kind 1 become BigItem; for
		/// others null is returned, and the load test still gets Item for them.
		/// </summary>
		public Type FetchPersistentType(IDataRecord record) => record["Kind"].Equals(1L) ? typeof(BigItem) : null;
		/// <summary>
		/// Binds both the selector and the query provider to Item; a BigItem is still saved with
		/// the generated queries, as its lower-case "b" shows.
		/// </summary>
		public Type PersistentType => typeof(Item);
		/// <summary>
		/// Writes only Id and Name, with Name upper-cased, so an Item with Id 7 and Name "a" is
		/// read back as "A0".
		/// </summary>
		public IQuery GetInsertQuery(IStorage storage, object o) => new SqlQuery("INSERT INTO Item (Id, Name) VALUES ({0}, {1})", ((Item)o).Id, ((Item)o).Name.ToUpper());
		/// <summary>
		/// Returning null leaves updates working: the test sees Kind 2 written after the change.
		/// </summary>
		public IQuery GetUpdateQuery(IStorage storage, object o) => null;
		/// <summary>
		/// Deleting turns into setting Kind to 9, so the row remains and reads back as "a9".
		/// </summary>
		public IQuery GetDeleteQuery(IStorage storage, object o) => new SqlQuery("UPDATE Item SET Kind = 9 WHERE Id = {0}", ((Item)o).Id);
	}

	/// <summary>
	/// The indexer routes field values into Values rather than the properties, so a loaded Plain
	/// keeps Name null and holds Kind as a boxed long.
	/// </summary>
	public class Plain : Item, IPopulateHelper
	{
		public Dictionary<string, object> Values = new Dictionary<string, object>();

		public object this[string name] { get => Values[name]; set => Values[name] = value; }
	}

	public class Bag : Plain, IPopulateHelperExtended, ISelfContainingObject, IDynamicExtensible
	{
		/// <summary>
		/// Only Name goes through the indexer; every other field fills its property, so Kind
		/// arrives as 4 while Name stays null.
		/// </summary>
		public bool PropertyIsHandled(string name) => name == "Name";
		public ObjectInfo ObjectInfo { get; set; }
		/// <summary>
		/// Receives columns that no member maps, such as Extra, loaded as "e".
		/// </summary>
		public IDictionary<string, object> UnknownFields { get; } = new Dictionary<string, object>();
	}

	public class Caps : IUserDefinedType
	{
		public string V;

		public void FromSimpleDataType(object value) => V = (string)value;
		/// <summary>
		/// Upper-cases on the way out, so "y" is written as "Y"; FromSimpleDataType stores the
		/// loaded value unchanged.
		/// </summary>
		public object ToSimpleDataType() => V.ToUpper();
		public Type SupportedType => typeof(string);
		public object Clone() => new Caps { V = V };
	}

	public class Part : Item, IPartialPersist
	{
		[Field("Extra")]
		public Caps Tag { get; set; }

		public bool Frozen;

		/// <summary>
		/// Kind takes part only in inserts; for every other operation, loading included, it is
		/// skipped, so a Part read back has Kind 0 although the row holds 3.
		/// </summary>
		public bool IsMemberToPersist(string name, PersistentOperations op) => name != "Kind" || op == PersistentOperations.Insert;
		/// <summary>
		/// Setting Frozen makes the context skip the object entirely, so the later rename to "m" is
		/// never written.
		/// </summary>
		public bool HasMembersToPersist => !Frozen;
	}

	/// <summary>
	/// Storage that appends "!" to each string it writes and trims it when reading, so a plain
	/// context sees "n!" where this one sees "n".
	/// </summary>
	public class Bang : OracleStorage, ICustomDataTypesStorage
	{
		public Bang(string cs)
			: base(cs)
		{
		}

		public object ChangeToDataType(object value) => value is string s ? s + "!" : value;
		/// <summary>
		/// TrimEnd removes every trailing '!', so a stored "a!!" comes back as "a".
		/// </summary>
		public object ChangeFromDataType(object value, Type type) => value is string s ? s.TrimEnd('!') : value;
	}

	public class ContextTests
	{
		/// <summary>
		/// Shared Id-sorted query; GetObject with it returns the lowest Id row.
		/// </summary>
		private static readonly ObjectQuery<Item> ById = new ObjectQuery<Item>("SortBy Id");

		/// <summary>
		/// Creates the schema through a throwaway context and saves one Item per name with Kind
		/// equal to its index, so NewDb("a","b","c") stores a0, b1 and c2. It returns the
		/// connection string so each test can open new contexts.
		/// </summary>
		private static string NewDb(params string[] names)
		{
			string cs = "Data Source=" + Db.NewFile();
			var ctx = Ctx(cs);
			ctx.Storage.ExecuteCommand(new SqlQuery("CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT, Kind INTEGER, Extra TEXT, Version INTEGER)"));
			ctx.Storage.ExecuteCommand(new SqlQuery("CREATE SEQUENCE ItemSequence"));
			for (int i = 0; i < names.Length; i++)
				ctx.PersistChanges(new Item { Name = names[i], Kind = i }, Flat);
			return cs;
		}

		/// <summary>
		/// Each call gives a new context with its own storage, which lets tests read back stored
		/// rows rather than tracked in-memory objects.
		/// </summary>
		private static ObjectContext Ctx(string cs) => new ObjectContext(new OracleStorage(cs));

		/// <summary>
		/// Concatenates Name and Kind per row in Id order, for example a/0 and b/1 give "a0b1"; an
		/// empty table gives "".
		/// </summary>
		private static string Names(string cs) => string.Concat(Ctx(cs).GetObjectSet<Item>(ById).Select(i => i.Name + i.Kind));

		[Fact]
		public void LoadsThroughEachEntryPoint()
		{
			var ctx = Ctx(NewDb("a", "b", "c"));
			var q = new ObjectQuery<Item>("SortBy Name Desc");
			using (var reader = ctx.GetObjectReader<Item>(q))
				Assert.Equal("cba", string.Concat(reader.Select(i => i.Name)));
			Assert.Equal("cba", string.Concat(ctx.GetObjectSet<Item>(q).Select(i => i.Name)));
			// With the descending sort c, b, a, the handler turns only the middle row into a
			// BigItem.
			var set = ctx.GetObjectSet<Item>((s, e) => { if (e.DataRecord["Name"].Equals("b")) e.PersistentType = typeof(BigItem); }, q);
			Assert.Equal(new[] { typeof(Item), typeof(BigItem), typeof(Item) }, set.Select(i => i.GetType()));
			Assert.Equal(ObjectStates.Loaded, ctx.GetObjectInfo(set[1]).ObjectState);
			Assert.False(ctx.IsModified(set[1], false));
			// GetObjectList appends after the existing null entry, which the assertion skips.
			var list = new List<Item> { null };
			ctx.GetObjectList(list, q);
			Assert.Equal("cba", string.Concat(list.Skip(1).Select(i => i.Name)));
			// "c" was seeded third, so its Kind is 2; a query with no match returns null instead
			// of throwing.
			Assert.Equal(2, ctx.GetObject<Item>(new ObjectQuery<Item>("Name = {0}", "c")).Kind);
			Assert.Null(ctx.GetObject<Item>(new ObjectQuery<Item>("Name = {0}", "z")));
		}

		[Fact]
		public void InsertsUpdatesAndDeletesOnlyWhatChanged()
		{
			string cs = NewDb();
			var ctx = Ctx(cs);
			int writes = 0;
			// Counts ObjectPersisting events, showing which calls actually write.
			ctx.ObjectPersisting += (s, e) => writes++;
			var a = new Item { Name = "a" };
			Assert.True(ctx.IsModified(a, false));
			ctx.PersistChanges(a, Flat);
			Assert.Equal(1, a.Id);
			Assert.Equal(ObjectStates.Inserted, ctx.GetObjectInfo(a).ObjectState);
			Assert.False(ctx.IsModified(a, false));
			// Persisting the unchanged object raises no event, so writes stays 1.
			ctx.PersistChanges(a, Flat);
			Assert.Equal(1, writes);
			a.Name = "b";
			Assert.True(ctx.IsModified(a, false));
			ctx.PersistChanges(a, Flat);
			Assert.Equal(ObjectStates.Updated, ctx.GetObjectInfo(a).ObjectState);
			Assert.Equal("b0", Names(cs));
			ctx.MarkForDeletion(a);
			Assert.True(ctx.IsModified(a, false));
			ctx.PersistChanges(a, Flat);
			Assert.Equal(ObjectStates.Deleted, ctx.GetObjectInfo(a).ObjectState);
			Assert.False(ctx.GetObjectInfo(a).MarkedForDeletion);
			Assert.Equal("", Names(cs));
			var fresh = new Item { Name = "n" };
			// A never-saved object marked for deletion raises no event (writes stays 3: insert,
			// update, delete), yet its mark is cleared.
			ctx.MarkForDeletion(fresh);
			ctx.PersistChanges(fresh, Flat);
			Assert.Equal(3, writes);
			Assert.False(ctx.GetObjectInfo(fresh).MarkedForDeletion);
		}

		[Theory]
		[InlineData(Flat, 1)]
		[InlineData(FirstLevel, 2)]
		[InlineData(FullObjectGraph, 3)]
		public void PersistDepthDecidesHowDeepTheGraphIsSaved(PersistDepths depth, int rows)
		{
			string cs = NewDb();
			var root = new Node();
			var kid = new Node();
			root.Kids.Add(kid);
			kid.Kids.Add(new Node());
			var ctx = Ctx(cs);
			ctx.PersistChanges(root, depth);
			Assert.Equal(rows < 3, ctx.IsModified(root, true));
			var stored = Ctx(cs).GetObjectSet<Node>(new ObjectQuery<Node>("SortBy Id"));
			Assert.Equal(rows, stored.Count);
			Assert.Equal(Enumerable.Range(0, rows).Select(i => (long)i), stored.Select(n => n.ParentId));
		}

		[Fact]
		public void PersistingASetDeletesTheObjectsRemovedFromIt()
		{
			string cs = NewDb("a", "b", "c");
			var ctx = Ctx(cs);
			int writes = 0;
			ctx.ObjectPersisting += (s, e) => writes++;
			var set = ctx.GetObjectSet<Item>(ById);
			// Removes a, renames b, adds d, and adds then removes x. Persisting deletes a, updates
			// B and inserts d for 3 events, while x was never stored and needs no delete.
			set.RemoveAt(0);
			set[0].Name = "B";
			set.Add(new Item { Name = "d" });
			set.Add(new Item { Name = "x" });
			set.RemoveAt(3);
			ctx.PersistChanges(set, Flat);
			Assert.Equal(3, writes);
			Assert.Empty(set.RemovedList);
			Assert.Equal("B1c2d0", Names(cs));
		}

		[Fact]
		public void RightsAndDontUpdateAreKept()
		{
			string cs = NewDb();
			var ctx = Ctx(cs);
			var k = new Kept { Name = "a" };
			ctx.PersistChanges(k, Flat);
			k.Name = "b";
			k.Kind = 5;
			ctx.PersistChanges(k, Flat);
			Assert.Equal("a5", Names(cs));
			ctx.MarkForDeletion(k);
			// Fails for lack of the Delete right, so the Kept row survives into the final "a5t0".
			Assert.Throws<NotSupportedException>(() => ctx.PersistChanges(k, Flat));
			var t = new Tagged { Name = "t" };
			ctx.PersistChanges(t, Flat);
			t.Name = "u";
			ctx.PersistChanges(t, Flat);
			Assert.False(ctx.IsModified(t, false));
			Assert.Equal("a5t0", Names(cs));
		}

		[Fact]
		public void HooksRunOnceInOrderWithTheirObject()
		{
			// Assigning a new list drops entries left by other tests; Noted and Cm both write to
			// it.
			var log = Noted.Log = new List<string>();
			var ctx = Ctx(NewDb());
			ctx.ConcurrencyManager = new Cm();
			ctx.ObjectPersisting += (s, e) => log.Add("Persisting " + ((Item)e.Object).Name);
			ctx.ObjectPersisted += (s, e) => log.Add("Persisted" + e.Successfully + " " + ((Item)e.Object).Name + " " + e.ObjectInfo.ObjectState);
			var n = new Noted { Name = "a" };
			ctx.PersistChanges(n, Flat);
			// Order is context event, object before-hook, manager before and after, object
			// after-hook, then the persisted event with the new state.
			Assert.Equal(new[] { "Persisting a", "BeforeInsert a", "cmBeforeInsert a", "cmAfterInsert a", "AfterInsert a", "PersistedTrue a Inserted" }, log);
			log.Clear();
			n.Name = "b";
			ctx.PersistChanges(n, Flat);
			Assert.Equal(new[] { "Persisting b", "BeforeUpdate b", "cmBeforeUpdate b", "cmAfterUpdate b", "AfterUpdate b", "PersistedTrue b Updated" }, log);
			log.Clear();
			var loaded = ctx.GetObject<Noted>(new ObjectQuery<Noted>("Id = {0}", n.Id));
			Assert.Equal(new[] { "BeforePopulated ", "AfterPopulated b", "cmAfterLoad b" }, log);
			log.Clear();
			ctx.MarkForDeletion(loaded);
			ctx.PersistChanges(loaded, Flat);
			// The mark hooks fire at MarkForDeletion itself, before persisting; Cm has no
			// after-delete callback, so none is logged.
			Assert.Equal(new[] { "BeforeMark b", "AfterMark b", "Persisting b", "BeforeDelete b", "cmBeforeDelete b", "AfterDelete b", "PersistedTrue b Deleted" }, log);
			log.Clear();
			Assert.Throws<StorageException>(() => ctx.PersistChanges(new Lost { Name = "x" }, Flat));
			// Lost is not Noted, so only the context event and Cm's before-hook run; the persisted
			// event reports failure with state None before StorageException propagates.
			Assert.Equal(new[] { "Persisting x", "cmBeforeInsert x", "PersistedFalse x None" }, log);
		}

		[Fact]
		public void LoadingAsksTheCacheFirstAndBuildsThroughSelectorAndFactory()
		{
			var hooks = new Hooks();
			string cs = NewDb("a", "b");
			var ctx = Ctx(cs);
			ctx.CacheManager = hooks;
			ctx.PersistentFactory = hooks;
			ctx.TypeSelector = hooks;
			var set = ctx.GetObjectSet<Item>(ById);
			Assert.IsType<BigItem>(set[1]);
			// With Cached null, each row is built by the factory with the type the selector chose
			// and then handed to the cache.
			Assert.Equal(new[] { "new Item", "add a", "new BigItem", "add b" }, hooks.Log);
			hooks.Cached = new List<Item> { new Item { Name = "z" } };
			// With Cached set, the cached object is returned and neither the factory nor the cache
			// add runs, so the log stays at 4.
			Assert.Equal("z", ctx.GetObject<Item>(ById).Name);
			Assert.Equal(4, hooks.Log.Count);
			var other = new ObjectContext(ctx.Storage) { CacheManager = hooks };
			// The other context receives set[0] itself from the cache, so renaming it and
			// persisting set[0] there stores "y0b1".
			hooks.Cached = set.ToList();
			other.GetObject<Item>(ById).Name = "y";
			other.PersistChanges(set[0], Flat);
			Assert.Equal("y0b1", Names(cs));
		}

		[Fact]
		public void QueriesProviderReplacesTheGeneratedQueriesOfItsType()
		{
			string cs = NewDb();
			var ctx = Ctx(cs);
			ctx.PersistentQueriesProviders.Add(new Hooks());
			// Id is set by hand because the provider's insert writes the given Id; the
			// auto-numbered BigItem sorts before 7.
			var a = new Item { Id = 7, Name = "a" };
			ctx.PersistChanges(a, Flat);
			ctx.PersistChanges(new BigItem { Name = "b" }, Flat);
			Assert.Equal("b0A0", Names(cs));
			a.Kind = 2;
			ctx.PersistChanges(a, Flat);
			Assert.Equal("b0a2", Names(cs));
			ctx.MarkForDeletion(a);
			ctx.PersistChanges(a, Flat);
			Assert.Equal("b0a9", Names(cs));
		}

		[Fact]
		public void PopulateHelperSelfContainedInfoAndUnknownFields()
		{
			string cs = NewDb("a");
			// Writes Kind and the unmapped Extra column directly, bypassing the mapping.
			Ctx(cs).Storage.ExecuteCommand(new SqlQuery("UPDATE Item SET Kind = 4, Extra = 'e'"));
			var ctx = Ctx(cs);
			var bag = ctx.GetObject<Bag>(new ObjectQuery<Bag>(""));
			Assert.Equal("a", bag.Values["Name"]);
			Assert.Null(bag.Name);
			Assert.Equal(4, bag.Kind);
			Assert.Equal("e", bag.UnknownFields["Extra"]);
			// A second context returns the object's own ObjectInfo, the same instance.
			Assert.Same(bag.ObjectInfo, Ctx(cs).GetObjectInfo(bag));
			Assert.Equal(ObjectStates.Loaded, bag.ObjectInfo.ObjectState);
			bag.Values["Name"] = "x";
			Assert.True(ctx.IsModified(bag, false));
			ctx.PersistChanges(bag, Flat);
			Assert.Equal("x4", Names(cs));
			// Plain lacks PropertyIsHandled, so every field, Kind included, lands in Values.
			Assert.Equal(4L, Ctx(cs).GetObject<Plain>(new ObjectQuery<Plain>("")).Values["Kind"]);
		}

		[Fact]
		public void PartialPersistUserDefinedTypesAndCustomDataTypes()
		{
			string cs = NewDb();
			var ctx = new ObjectContext(new Bang(cs));
			var p = new Part { Name = "n", Kind = 3, Tag = new Caps { V = "x" } };
			ctx.PersistChanges(p, Flat);
			// Mutating the Caps instance in place still counts as a change.
			p.Tag.V = "y";
			Assert.True(ctx.IsModified(p, false));
			p.Kind = 4;
			ctx.PersistChanges(p, Flat);
			// A plain context sees the raw stored value: Caps upper-cases "y" and Bang appends
			// "!".
			Assert.Equal("Y!", Ctx(cs).GetObject<Part>(ById).Tag.V);
			Assert.Equal("n!3", Names(cs));
			var back = ctx.GetObject<Part>(ById);
			Assert.Equal("Y", back.Tag.V);
			Assert.Equal(0, back.Kind);
			p.Frozen = true;
			p.Name = "m";
			ctx.PersistChanges(p, Flat);
			Assert.Equal("n!3", Names(cs));
		}

		[Fact]
		public void TimeStampRejectsTheUpdateOfAStaleObject()
		{
			string cs = NewDb();
			var first = Ctx(cs);
			var second = Ctx(cs);
			// Both contexts share one manager, and each loads the row at Version 1 before first
			// updates it to 2.
			first.ConcurrencyManager = second.ConcurrencyManager = new TimeStampConcurrencyManager();
			var s = new Stamped { Name = "a" };
			first.PersistChanges(s, Flat);
			Assert.Equal(1, s.Version);
			var q = new ObjectQuery<Stamped>("");
			var one = first.GetObject<Stamped>(q);
			var two = second.GetObject<Stamped>(q);
			one.Name = "b";
			first.PersistChanges(one, Flat);
			two.Name = "c";
			// second still holds Version 1, so both its update and its delete are rejected and the
			// row keeps "b" at Version 2.
			Assert.Throws<InvalidOperationException>(() => second.PersistChanges(two, Flat));
			second.MarkForDeletion(two);
			Assert.Throws<InvalidOperationException>(() => second.PersistChanges(two, Flat));
			var row = Ctx(cs).GetObject<Stamped>(q);
			Assert.Equal("b", row.Name);
			Assert.Equal(2, row.Version);
			var storage = (OracleStorage)first.Storage;
			// The update is rolled back, yet persisting the same object again afterwards lands
			// "d", which needs both its modified state and its version to match the row again.
			storage.StartTransaction();
			one.Name = "d";
			first.PersistChanges(one, Flat);
			storage.Rollback();
			first.PersistChanges(one, Flat);
			Assert.Equal("d", Ctx(cs).GetObject<Stamped>(q).Name);
		}

		[Fact]
		public void FactoryHandsOutTheContextsOfItsPolicy()
		{
			// Current is shared state; a null Policy makes GetObjectContext throw, and a creator
			// policy hands back the very context its delegate returns.
			var factory = ObjectContextFactory.Current;
			factory.Policy = null;
			Assert.Throws<NotSupportedException>(() => factory.GetObjectContext());
			var ctx = Ctx(NewDb());
			factory.Policy = new ObjectContextFactoryCreatorPolicy(() => ctx);
			Assert.Same(ctx, factory.GetObjectContext<ObjectContext>());
		}
	}
}
