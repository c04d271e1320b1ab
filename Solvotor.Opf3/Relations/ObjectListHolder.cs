using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Relations
{
	/// <summary>Provides list-holder behaviour for a dataspace object (list, read-only list).</summary>
	[Serializable]
	public sealed class ObjectListHolder<T> : ObjectHolderBase
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectListHolder&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="list">The list to store objects.</param>
		public ObjectListHolder(IList<T> list)
		{
			// The holder never creates its own list, so a list is required up front and is filled
			// in place on load.
			if (list == null)
				throw new ArgumentNullException("list");

			this.ManagedObject = list;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectListHolder&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="list">The list to store objects.</param>
		/// <param name="conditions">A string containing conditions used for filter objects of this set.</param>
		/// <param name="parameters">A list of parameters to use with the condition.</param>
		public ObjectListHolder(IList<T> list, string conditions, params object[] parameters)
			: base(new ObjectQuery<T>(conditions, parameters))
		{
			if (list == null)
				throw new ArgumentNullException("list");

			this.ManagedObject = list;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectListHolder&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="list">The list to store objects.</param>
		/// <param name="query">An instance of a query object used to filter objects.</param>
		public ObjectListHolder(IList<T> list, IQuery query)
			: base(query)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			this.ManagedObject = list;
		}

		private ObjectListHolder(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}

		/// <summary>
		/// Gets or sets a list of objects associated with parent instance.
		/// </summary>
		/// <value>The object to hold.</value>
		[XmlIgnore]
		public IList<T> Value
		{
			get
			{
				return this.InnerObject;
			}
			set
			{
				this.InnerObject = value;
			}
		}

		/// <summary>
		/// Gets or sets a list of objects associated with parent instance.
		/// </summary>
		/// <value>The object to hold.</value>
		[XmlIgnore]
		public IList<T> InnerObject
		{
			get
			{
				if (!this.AutomaticLoad)
					return (IList<T>)this.ManagedObject;

				if (!this.IsLoaded)
				{
					this.InnerLoad(this.ObjectContext);
					this.IsLoaded = true;
				}

				return (IList<T>)this.ManagedObject;
			}
			set
			{
				// Null is rejected because loading fills the existing list in place.
				if (value == null)
					throw new ArgumentNullException("value");

				this.ManagedObject = value;
				// Only a non-empty list counts as loaded; assigning an empty list still lets the
				// first read query the storage.
				if (((IList<T>)this.ManagedObject).Count > 0)
					this.IsLoaded = true; // if user wants and populates no need to enter load mode
			}
		}

		/// <summary>Performs the inner load operation. All On/OffLoad events are raised by outer load method.</summary>
		protected override void InnerLoad(ObjectContext context)
		{
			IRelationsPopulateHelper helper = this.Parent as IRelationsPopulateHelper;

			if (helper != null)
			{
				RelationInformation info = new RelationInformation(this.Parent, typeof(T), this.RelationAttribute, context);
				if (helper.RelationIsHandled(this.RelationAttribute.Name, info))
				{
					// The helper's result replaces the caller's list; the getter casts it to
					// IList<T> and throws if it is another type.
					this.ManagedObject = helper.GetRelatedObject(this.RelationAttribute.Name, info);
					return;
				}
			}

			IQuery query = ObjectHolderUtility.PrepareQuery<T>(this.RelationAttribute, this.Query, this.Parent);

			// Loading clears and refills the held list, so references a caller keeps to it see the
			// loaded objects.
			if (query != null && context != null && this.ManagedObject != null)
			{
				IList<T> list = (IList<T>)this.ManagedObject;
				list.Clear();

				context.GetObjectList<T>(list, query);
			}
		}

		internal override void PersistChanges(ObjectContext context, PersistDepths persistDepth)
		{
			this.ObjectContext = context;

			// A list neither loaded nor filled has nothing to persist; going on would delete the
			// link rows of a many-to-many relation.
			if (this.ManagedObject == null || (!this.IsLoaded && ((IList<T>)this.ManagedObject).Count == 0))
				return;

			if (PersistDepths.Flat == persistDepth)
				return;

			bool isWeakCollection = this.RelationAttribute.WeakPersistent != null;

			if (isWeakCollection)
				ObjectHolderUtility.DeleteManyToMany<T>((IList<T>)this.ManagedObject, this.RelationAttribute, this.Parent, context);

			IList<T> list = (IList<T>)this.ManagedObject;
			// Each element is persisted one by one since a plain list has no set-level persist or
			// removed list.
			foreach (T obj in list)
			{
				if (persistDepth == PersistDepths.FirstLevel)
					context.PersistChanges<T>(obj, PersistDepths.Flat);
				else
					context.PersistChanges<T>(obj, PersistDepths.FullObjectGraph);
			}

			// Link rows are not rewritten when the parent itself was deleted.
			if (isWeakCollection && context.GetObjectInfo(this.Parent).ObjectState != ObjectStates.Deleted)
				ObjectHolderUtility.SaveManyToMany<T>(list, this.RelationAttribute, this.Parent, context);
			this.ClearRemovedList();
		}

		internal override void ConnectPropertiesInChildObjects()
		{
			// Unlike the set holder, children of many-to-many relations are connected here too.
			if (this.ManagedObject == null)
				return;

			IList<T> list = (IList<T>)this.ManagedObject;
			foreach (object obj in list)
			{
				this.UpdateConnectedProperty(obj);
			}
		}

		#region IKnowIfAnyChildObjectIsModified Members

		internal override bool HasModifiedObjects(ObjectContext context)
		{
			if (this.ManagedObject == null)
				return false;

			IList<T> list = (IList<T>)this.ManagedObject;
			foreach (T obj in list)
			{
				if (context.IsModified(obj, true))
					return true;
			}

			return false;
		}

		/// <summary>
		/// An ObjectSet keeps the objects removed from it; the holder leaves none pending.
		/// </summary>
		private void ClearRemovedList()
		{
			ObjectSet<T> set = this.ManagedObject as ObjectSet<T>;
			if (set != null)
				set.RemovedList.Clear();
		}

		internal override bool HasRemovedObjects()
		{
			// Only an ObjectSet tracks removed objects; any other list always reports none
			// removed.
			ObjectSet<T> set = this.ManagedObject as ObjectSet<T>;
			if (set != null)
				return set.RemovedList.Count > 0;

			return false;
		}

		#endregion

		#region IInvalidate Members

		/// <summary>Invalidates the current instance.</summary>
		public override void Invalidate()
		{
			// The list is cleared in place rather than dropped, since the holder needs a list to
			// reload into.
			IList<T> list = (IList<T>)this.ManagedObject;
			list.Clear();
			this.ClearRemovedList();

			base.Invalidate();
		}

		#endregion

		internal override IEnumerable GetRawEnumerator()
		{
			if (this.ManagedObject != null)
			{
				IList<T> list = (IList<T>)this.ManagedObject;
				foreach (T obj in list)
				{
					yield return obj;
				}
			}
		}
	}
}
