/*
 * Wraps a fixed list of mapping items behind read-only access: lookup by index, enumeration and
 * containment, plus a protected Find that subclasses use for their own searches.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// Read-only indexed list under the mapping's collections.
	/// </summary>
	internal abstract class MappingCollection<TItem> : IEnumerable<TItem>
	{
		private readonly List<TItem> _items;

		protected MappingCollection(IEnumerable<TItem> items)
		{
			// The items are copied into a new list here, so a lazily produced sequence is fully
			// enumerated during construction, and any exception it throws surfaces here.
			this._items = new List<TItem>(items);
		}

		public bool Contains(TItem item)
		{
			return this._items.Contains(item);
		}

		public void CopyTo(TItem[] array, int arrayIndex)
		{
			this._items.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get
			{
				return this._items.Count;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return true;
			}
		}

		public TItem this[int index]
		{
			get
			{
				return this._items[index];
			}
		}

		protected TItem Find(Predicate<TItem> match)
		{
			return this._items.Find(match);
		}

		public IEnumerator<TItem> GetEnumerator()
		{
			return this._items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
