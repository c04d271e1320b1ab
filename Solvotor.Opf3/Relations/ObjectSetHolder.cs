using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Relations
{
	/// <summary>
	/// Provides a holder for one-to-many or many-to-many relation.
	/// </summary>
	/// <typeparam name="T">The type of object to hold.</typeparam>
	[Serializable]
	public sealed class ObjectSetHolder<T> : ObjectHolderBase
	{
		public event PersistentTypeSelector FetchingStorageRecord;


		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectSetHolder&lt;T&gt;"/> class.
		/// </summary>
		public ObjectSetHolder()
		{	   
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectSetHolder&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="conditions">A string containing conditions used for filter objects of this set.</param>
		/// <param name="parameters">A list of parameters to use with the condition.</param>
		public ObjectSetHolder(string conditions, params object[] parameters)
			: base(new ObjectQuery<T>(conditions, parameters))
		{			
		}


		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectSetHolder&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="query">An instance of a query object used to filter objects.</param>
		public ObjectSetHolder(IQuery query)
			: base(query)
		{			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="ObjectSetHolder&lt;T&gt;"/> class with serailized data.
		/// </summary>
		/// <param name="info">A <see cref="SerializationInfo"/> object.</param>
		/// <param name="context">A <see cref="StreamingContext"/> object.</param>
		private ObjectSetHolder(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}

		private void OnFetchingStorageRecord(object sender, FetchingStorageRecordEventArgs e)
		{
			if (FetchingStorageRecord != null)
				FetchingStorageRecord(this, e);
		}

		/// <summary>
		/// Gets or sets a set of objects associated with parent instance.
		/// </summary>
		/// <value>The object to hold.</value>
		[XmlIgnore]
		public ObjectSet<T> Value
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
		/// Gets or sets a set of objects associated with parent instance.
		/// </summary>
		/// <value>The object to hold.</value>
		[XmlIgnore]
		public ObjectSet<T> InnerObject
		{
			get
			{
				// With AutomaticLoad off the getter never loads, so it may return null or whatever
				// was last assigned.
				if (!this.AutomaticLoad)
					return (ObjectSet<T>)this.ManagedObject;

				// The first read loads once; IsLoaded is set after InnerLoad so a throwing load is
				// retried on the next read.
				if (!this.IsLoaded)
				{
					this.InnerLoad(this.ObjectContext);
					this.IsLoaded = true;
				}

				return (ObjectSet<T>)this.ManagedObject;
			}
			set
			{
				// Assigning null does not clear IsLoaded, so a previously loaded holder will not
				// reload on the next read.
				this.ManagedObject = value;
				if (value != null)
					this.IsLoaded = true;
			}
		}

		/// <summary>Performs the inner load operation. All On/OffLoad events are raised by outer load method.</summary>
		protected override void InnerLoad(ObjectContext context)
		{
			// A parent implementing IRelationsPopulateHelper may supply the related set itself,
			// bypassing the query entirely.
			IRelationsPopulateHelper helper = this.Parent as IRelationsPopulateHelper;

			if (helper != null)
			{
				RelationInformation info = new RelationInformation(this.Parent, typeof(T), this.RelationAttribute, context);
				if (helper.RelationIsHandled(this.RelationAttribute.Name, info))
				{
					// The helper's result is stored as is; the getter casts it to ObjectSet<T> and
					// throws if it is another type.
					this.ManagedObject = helper.GetRelatedObject(this.RelationAttribute.Name, info);
					return;
				}
			}

			IQuery query = ObjectHolderUtility.PrepareQuery<T>(this.RelationAttribute, this.Query, this.Parent);

			// Without a query or a context an empty set is created, so callers get an empty set
			// rather than null.
			if (query != null && context != null)
			{
				// The selector delegate is passed only when someone subscribed, so records are
				// otherwise typed by the default mapping.
				if (this.FetchingStorageRecord == null)
					//create set within context
					this.ManagedObject = context.GetObjectSet<T>(query);
				else
					//create set within context and with event for determing persistence type
					this.ManagedObject = context.GetObjectSet<T>(new PersistentTypeSelector(this.OnFetchingStorageRecord), query);
			}
			else
				//if no query set - just create an empty instance of set
				this.ManagedObject = new ObjectSet<T>();
		}

		internal override void PersistChanges(ObjectContext context, PersistDepths persistDepth)
		{
			// The context is stored before the early returns so a later lazy load uses the context
			// of the last persist.
			this.ObjectContext = context;

			if (this.ManagedObject == null)
				return;

			// Flat depth persists only the parent, so related objects are left untouched.
			if (PersistDepths.Flat == persistDepth)
				return;

			bool isWeakCollection = this.RelationAttribute.WeakPersistent != null;

			// For many-to-many relations the old link rows are deleted before the children are
			// saved and new links are written afterwards.
			if (isWeakCollection)
				ObjectHolderUtility.DeleteManyToMany<T>((ObjectSet<T>)this.ManagedObject, this.RelationAttribute, this.Parent, context);

			// FirstLevel saves the set's objects flat, so their own relations are not followed;
			// deeper depths save the full graph.
			if (persistDepth == PersistDepths.FirstLevel)
				context.PersistChanges<object>(this.ManagedObject, PersistDepths.Flat);
			else
				context.PersistChanges<object>(this.ManagedObject, PersistDepths.FullObjectGraph);

			// Link rows are not rewritten when the parent itself was deleted, since they would
			// point to a removed object.
			if (isWeakCollection && context.GetObjectInfo(this.Parent).ObjectState != ObjectStates.Deleted)
				ObjectHolderUtility.SaveManyToMany<T>((ObjectSet<T>)this.ManagedObject, this.RelationAttribute, this.Parent, context);
		}

		internal override void ConnectPropertiesInChildObjects()
		{
			// Many-to-many children are connected through the link table, so no property of theirs
			// is set here.
			if (this.RelationAttribute.WeakPersistent != null)
				return;

			if (this.ManagedObject == null)
				return;

			ObjectSet<T> set = (ObjectSet<T>)this.ManagedObject;
			foreach (T obj in set)
			{
				this.UpdateConnectedProperty(obj);
			}
		}

		#region IKnowIfAnyChildObjectIsModified Members

		internal override bool HasModifiedObjects(ObjectContext context)
		{
			if (this.ManagedObject == null)
				return false;

			ObjectSet<T> set = (ObjectSet<T>)this.ManagedObject;
			foreach (T obj in set)
			{
				// Passing true asks the context to check deeper than the object itself; any single
				// modified child makes the holder modified.
				if (context.IsModified(obj, true))
					return true;
			}

			return false;
		}

		internal override bool HasRemovedObjects()
		{
			if (this.ManagedObject == null)
				return false;

			ObjectSet<T> set = (ObjectSet<T>)this.ManagedObject;
			return set.RemovedList.Count > 0;
		}

		#endregion

		#region IInvalidate Members

		/// <summary>Invalidates the current instance.</summary>
		public override void Invalidate()
		{
			// Dropping the set forces a fresh load on the next read once base.Invalidate resets
			// the loaded state.
			this.ManagedObject = null;
			base.Invalidate();
		}

		#endregion

		/// <summary>
		/// Enumerates without triggering a lazy load; yields nothing when no set is held.
		/// </summary>
		internal override IEnumerable GetRawEnumerator()
		{
			if (this.ManagedObject != null)
			{
				ObjectSet<T> set = (ObjectSet<T>)this.ManagedObject;
				foreach (T obj in set)
				{
					yield return obj;
				}
			}
		}
	}
}
