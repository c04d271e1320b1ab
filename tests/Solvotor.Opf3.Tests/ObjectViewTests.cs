/*
 * These tests drive an ObjectView over an ObjectSet of people. They check sorting by sort string
 * and by binding-list descriptors, searching in view order, following adds, removes, replacements
 * and moves in the set with ListChanged indexes given in view positions, and AddNew, CancelNew and
 * removal through the view landing in the set. People() builds a fresh four-person set on every
 * call, so no test sees another's edits. Names renders a sequence with "-" for null names, so
 * orders compare as strings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Solvotor.Opf3.Tests.Views
{
	/// <summary>
	/// Only the Name setter raises PropertyChanged; changing Age raises nothing.
	/// </summary>
	public class Person : INotifyPropertyChanged
	{
		private string _name;

		public string Name
		{
			get { return _name; }
			set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Name")); }
		}

		public int Age { get; set; }

		/// <summary>
		/// Private and negated: ascending Rank is descending Age (30 gives -30, which sorts before
		/// -20).
		/// </summary>
		private int Rank { get { return -Age; } }

		public event PropertyChangedEventHandler PropertyChanged;
	}

	public class ObjectViewTests
	{
		/// <summary>
		/// Set order is Bob 30, Ann 20, Cid 30, then a null-named 20-year-old; the tests rely on
		/// this order and on there being two ties.
		/// </summary>
		private static ObjectSet<Person> People()
		{
			return new ObjectSet<Person>(new[] {
				new Person { Name = "Bob", Age = 30 },
				new Person { Name = "Ann", Age = 20 },
				new Person { Name = "Cid", Age = 30 },
				new Person { Name = null, Age = 20 } });
		}

		private static string Names(IEnumerable<Person> people)
		{
			return string.Join(",", people.Select(p => p.Name ?? "-"));
		}

		[Fact]
		public void SortsBySortStringAndSearchesInViewOrder()
		{
			var view = new ObjectView<Person>(People());
			var changes = new List<ListChangedType>();
			view.ListChanged += (s, e) => changes.Add(e.ListChangedType);

			// Age descending gives Bob and Cid (30) before the two 20s; Name then breaks ties, and
			// the null name sorts before Ann. Setting Sort raises exactly one Reset.
			view.Sort = "[Age] desc, Name";
			Assert.Equal("Bob,Cid,-,Ann", Names(view));
			Assert.True(((IBindingList)view).IsSorted);
			Assert.Equal(new[] { ListChangedType.Reset }, changes);

			var name = TypeDescriptor.GetProperties(typeof(Person))["Name"];
			// Find by descriptor returns the view index, so Cid is 1 in the sorted order rather
			// than 2 in the set; no match gives -1.
			Assert.Equal(1, ((IBindingList)view).Find(name, "Cid"));
			Assert.Equal(-1, ((IBindingList)view).Find(name, "Zed"));
			// Find, FindLast and FindIndex walk the sorted view: the first age-30 person is Bob,
			// the last is Cid, and the first age-20 person sits at index 2.
			Assert.Equal("Bob", view.Find(p => p.Age == 30).Name);
			Assert.Equal("Cid", view.FindLast(p => p.Age == 30).Name);
			Assert.Equal(2, view.FindIndex(p => p.Age == 20));
			Assert.False(view.Exists(p => p.Age == 99));
			Assert.Equal("-,Ann", Names(view.FindAll(p => p.Age == 20)));
			// ToObjectSet copies items in view order, not set order.
			Assert.Equal("Bob,Cid,-,Ann", Names(view.ToObjectSet()));

			((IBindingList)view).ApplySort(name, ListSortDirection.Descending);
			// A descriptor sort is written back as a bracketed, upper-case sort string; descending
			// puts the null name last.
			Assert.Equal("[Name] DESC", view.Sort);
			Assert.Equal("Cid,Bob,Ann,-", Names(view));

			// The leading null description is expected to be skipped; Age ascending then Name
			// descending puts Ann before the null name among the 20s, and Cid before Bob among the
			// 30s.
			var age = TypeDescriptor.GetProperties(typeof(Person))["Age"];
			((IBindingListView)view).ApplySort(new ListSortDescriptionCollection(new[] {
				null, new ListSortDescription(age, ListSortDirection.Ascending), new ListSortDescription(name, ListSortDirection.Descending) }));
			Assert.Equal("Ann,-,Cid,Bob", Names(view));

			// A private property is accepted in a sort string, and this gives the same order as
			// "[Age] desc, Name".
			view.Sort = "Rank, Name";
			Assert.Equal("Bob,Cid,-,Ann", Names(view));
			changes.Clear();
			((IBindingList)view).RemoveSort();
			// RemoveSort returns to set order and raises a single Reset.
			Assert.Equal("Bob,Ann,Cid,-", Names(view));
			Assert.Equal(new[] { ListChangedType.Reset }, changes);
		}

		[Fact]
		public void FollowsTheSetAndRaisesListChanged()
		{
			var set = People();
			var view = new ObjectView<Person>(set);
			view.Sort = "Name";
			var changes = new List<ListChangedType>();
			var at = new List<int>();
			// NewIndex records the view position of each change, not the set position.
			view.ListChanged += (s, e) => { changes.Add(e.ListChangedType); at.Add(e.NewIndex); };

			var dan = new Person { Name = "Dan" };
			// In the Name-sorted view Dan lands at 4 (ItemAdded 4); removing Ann then deletes view
			// index 1.
			set.Add(dan);
			set.Remove(set.First(p => p.Name == "Ann"));
			Assert.Equal("-,Bob,Cid,Dan", Names(view));

			var eve = new Person { Name = "Eve" };
			// Eve is inserted at set index 0 but appears at view index 4; removing her again
			// reports 4.
			set.Insert(0, eve);
			set.RemoveAt(0);
			Assert.Equal("-,Bob,Cid,Dan", Names(view));

			// Replacing Bob with Eve is reported as ItemDeleted at Bob's index 1, then ItemAdded
			// at Eve's sorted index 3, not as ItemChanged.
			set[0] = eve;
			Assert.Equal("-,Cid,Dan,Eve", Names(view));
			// The rename raises ItemChanged at Dan's index 2; "Dax" still sorts between Cid and
			// Eve.
			dan.Name = "Dax";

			set.Clear();
			Assert.Empty(view);
			// Clearing the set raises Reset with index -1 and leaves the view unsorted.
			Assert.False(((IBindingList)view).IsSorted);
			Assert.Equal(new[] { ListChangedType.ItemAdded, ListChangedType.ItemDeleted, ListChangedType.ItemAdded,
				ListChangedType.ItemDeleted, ListChangedType.ItemDeleted, ListChangedType.ItemAdded, ListChangedType.ItemChanged, ListChangedType.Reset }, changes);
			Assert.Equal(new[] { 4, 1, 4, 4, 1, 3, 2, -1 }, at);
		}

		private sealed class MovingSet : ObjectSet<Person>
		{
			public MovingSet(IEnumerable<Person> people) : base(people) { }

			/// <summary>
			/// Edits Items directly, then raises one ItemMoved whose arguments follow
			/// ListChangedEventArgs(type, newIndex, oldIndex).
			/// </summary>
			public void Move(int from, int to)
			{
				Person moved = Items[from];
				Items.RemoveAt(from);
				Items.Insert(to, moved);
				OnListChanged(new ListChangedEventArgs(ListChangedType.ItemMoved, to, from));
			}
		}

		[Fact]
		public void FollowsAMoveInTheSet()
		{
			var set = new MovingSet(People());
			var view = new ObjectView<Person>(set);
			// Bob,Ann,Cid,- becomes Ann,Cid,Bob,-; then Ann is removed and Eve is inserted at 1.
			// The unsorted view mirrors the set exactly.
			set.Move(0, 2);
			set.RemoveAt(0);
			set.Insert(1, new Person { Name = "Eve" });
			Assert.Equal("Cid,Eve,Bob,-", Names(view));

			view.Sort = "Name";
			// Once the view is sorted, a move inside the set must raise no ListChanged on the view
			// and must leave its order untouched.
			view.ListChanged += (s, e) => Assert.Fail("moved");
			set.Move(0, 3);
			Assert.Equal("-,Bob,Cid,Eve", Names(view));
		}

		[Fact]
		public void AddNewAndCancelNewLeaveTheSetAsItWas()
		{
			var set = People();
			var before = set.ToList();
			var view = new ObjectView<Person>(set);
			view.Sort = "Name";

			// AddNew appends to the set at index 4 and keeps the item last in the sorted view,
			// although its null name would sort first.
			var added = (Person)((IBindingList)view).AddNew();
			Assert.Same(added, set[4]);
			Assert.Equal(4, view.IndexOf(added));
			added.Name = "Zed";
			((ICancelAddNew)view).CancelNew(4);
			Assert.Equal(before, set.ToList());
			Assert.Empty(set.RemovedList);

			((ICollection<Person>)view).Add(null);
			// Re-sorting ends the pending add, so this CancelNew removes nothing and Count stays
			// 5.
			view.Sort = "Age, Name";
			((ICancelAddNew)view).CancelNew(4);
			Assert.Equal(5, set.Count);
			// This set removal goes to RemovedList (Bob); the later CancelNew still removes
			// nothing.
			set.RemoveAt(0);
			((ICancelAddNew)view).CancelNew(4);
			Assert.Equal(4, set.Count);
			Assert.Throws<ArgumentException>(() => ((ICollection<Person>)view).Add(new Person()));

			// With the null entry sorting first under "Age, Name", view index 1 is the null-named
			// 20-year-old and then Ann, so RemovedList ends as Bob,-,Ann.
			view.RemoveAt(1);
			((IList)view).Remove(view[1]);
			Assert.Equal("Bob,-,Ann", Names(set.RemovedList));
			Assert.Equal(2, ((IList)view).Count);
		}

		[Fact]
		public void SortStringNamingNoPropertyThrows()
		{
			var view = new ObjectView<Person>(People());
			view.Sort = "Age";

			// An unknown property, an unclosed bracket and a trailing comma each throw, and a
			// rejected string leaves the previous Sort in place.
			Assert.Throws<ArgumentException>(() => view.Sort = "[Height] desc");
			Assert.Throws<ArgumentException>(() => view.Sort = "[Name");
			Assert.Throws<ArgumentException>(() => view.Sort = "Age,");
			Assert.Equal("Age", view.Sort);
		}
	}
}
