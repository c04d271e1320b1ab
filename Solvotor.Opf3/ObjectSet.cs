using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3
{
	/// <summary>
	/// A bindable list of persistent objects. Objects removed from it are kept in RemovedList and
	/// deleted when the set is persisted; registered views follow its changes.
	/// </summary>
	[Serializable]
	public class ObjectSet<T> : BindingList<T>, ICustomPersister
	{
		private List<T> _removedList = new List<T>();
		[NonSerialized]
		private ObjectViewManager<T> _objectViewManager;

		public ObjectSet()
		{
		}

		/// <summary>
		/// The set holds a copy of the list.
		/// </summary>
		public ObjectSet(IEnumerable<T> list)
			: base(new List<T>(list))
		{
		}

		public List<T> RemovedList
		{
			get
			{
				return this._removedList;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return ((IList)this).IsReadOnly;
			}
		}

		internal ObjectViewManager<T> ObjectViewManager
		{
			get
			{
				if (this._objectViewManager == null)
					this._objectViewManager = new ObjectViewManager<T>();

				return this._objectViewManager;
			}
		}

		protected override void RemoveItem(int index)
		{
			this._removedList.Add(this[index]);
			base.RemoveItem(index);
		}

		/// <summary>
		/// A replaced object counts as removed, and views see a removal and an addition.
		/// </summary>
		protected override void SetItem(int index, T item)
		{
			this.RemoveItem(index);
			this.InsertItem(index, item);
		}

		protected override void ClearItems()
		{
			this._removedList.AddRange(this);
			base.ClearItems();
		}

		protected override void OnListChanged(ListChangedEventArgs e)
		{
			base.OnListChanged(e);

			if (this._objectViewManager != null)
				this._objectViewManager.NotifyListChanged(this, e);
		}

		/// <summary>
		/// Replaces the items by those of the reader, at most amount of them (all if amount is negative).
		/// </summary>
		internal void Load(ObjectReader<T> reader, int amount)
		{
			using (reader)
			{
				this.RaiseListChangedEvents = false;
				try
				{
					this.Items.Clear();
					while ((amount < 0 || this.Count < amount) && reader.Read())
						this.Add(reader.Current);
				}
				finally
				{
					this.RaiseListChangedEvents = true;
				}
			}

			this._removedList.Clear();
			this.ResetBindings();
		}

		#region ICustomPersister Members

		void ICustomPersister.Load(ObjectContext context, IQuery query)
		{
			((ICustomPersister)this).Load(context, query, -1);
		}

		void ICustomPersister.Load(ObjectContext context, IQuery query, int amount)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			this.Load(context.GetObjectReader<T>(query), amount);
		}

		/// <summary>
		/// Deletes the removed objects that are stored, then persists the set's objects.
		/// </summary>
		void ICustomPersister.Persist(ObjectContext context, PersistDepths persistDepth, PersistingTrace persistingTrace)
		{
			if (context == null)
				throw new ArgumentNullException("context");

			foreach (T obj in this._removedList)
			{
				if (context.GetObjectInfo(obj).ObjectState == ObjectStates.None)
					continue;

				context.MarkForDeletion(obj);
				context.ObjectPersister.Persist(obj, persistDepth, persistingTrace);
			}
			this._removedList.Clear();

			foreach (T obj in this)
				context.ObjectPersister.Persist(obj, persistDepth, persistingTrace);
		}

		#endregion
	}
}
