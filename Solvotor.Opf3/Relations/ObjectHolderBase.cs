using System;
using System.Collections;
using System.Runtime.Serialization;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Relations
{
	/// <summary>
	/// Base of the relation holders: holds the related objects of a parent and loads them on first
	/// read. The context gives the holder its parent, relation and context.
	/// </summary>
	[Serializable]
	public abstract class ObjectHolderBase : ISerializable
	{
		private object _managedObject;
		private bool _automaticLoad = true;
		private bool _isLoaded;
		private IQuery _query;
		[NonSerialized]
		private ObjectContext _objectContext;
		[NonSerialized]
		private object _parent;
		[NonSerialized]
		private RelationAttribute _relationAttribute;

		protected ObjectHolderBase()
		{
		}

		/// <summary>
		/// The query narrows the related objects loaded.
		/// </summary>
		protected ObjectHolderBase(IQuery query)
		{
			this._query = query;
		}

		protected ObjectHolderBase(SerializationInfo info, StreamingContext context)
		{
			this._managedObject = info.GetValue("ManagedObject", typeof(object));
			this._automaticLoad = info.GetBoolean("AutomaticLoad");
			this._isLoaded = info.GetBoolean("IsLoaded");
		}

		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("ManagedObject", this._managedObject);
			info.AddValue("AutomaticLoad", this._automaticLoad);
			info.AddValue("IsLoaded", this._isLoaded);
		}

		protected object ManagedObject
		{
			get
			{
				return this._managedObject;
			}
			set
			{
				this._managedObject = value;
			}
		}

		/// <summary>
		/// Whether the first read loads the related objects.
		/// </summary>
		public bool AutomaticLoad
		{
			get
			{
				return this._automaticLoad;
			}
			set
			{
				this._automaticLoad = value;
			}
		}

		public bool IsLoaded
		{
			get
			{
				return this._isLoaded;
			}
			protected set
			{
				this._isLoaded = value;
			}
		}

		public ObjectContext ObjectContext
		{
			get
			{
				return this._objectContext;
			}
			internal set
			{
				this._objectContext = value;
			}
		}

		public object Parent
		{
			get
			{
				return this._parent;
			}
			internal set
			{
				this._parent = value;
			}
		}

		public RelationAttribute RelationAttribute
		{
			get
			{
				return this._relationAttribute;
			}
			internal set
			{
				this._relationAttribute = value;
			}
		}

		public IQuery Query
		{
			get
			{
				return this._query;
			}
		}

		/// <summary>
		/// Sets the related members of a child from the parent's, or of the parent from the child's
		/// when the child is persisted first.
		/// </summary>
		protected void UpdateConnectedProperty(object obj)
		{
			if (this._relationAttribute == null || this._relationAttribute.WeakPersistent != null)
				return;

			IRelationInfo ri = TypeMapping.GetTypeMapping(this._parent).Relations.GetRelationMapping(this._relationAttribute.Name);
			foreach (IRelatedPropertiesPair pair in ri.RelatedProperties)
			{
				if (this._relationAttribute.PersistRelationship == PersistRelationships.ChildFirst)
					pair.ParentMember.SetValue(this._parent, pair.ChildMember.GetValue(obj));
				else
					pair.ChildMember.SetValue(obj, pair.ParentMember.GetValue(this._parent));
			}
		}

		protected abstract void InnerLoad(ObjectContext context);

		internal abstract void PersistChanges(ObjectContext context, PersistDepths persistDepth);

		internal abstract void ConnectPropertiesInChildObjects();

		internal abstract bool HasModifiedObjects(ObjectContext context);

		internal abstract bool HasRemovedObjects();

		/// <summary>
		/// The next read loads the related objects again.
		/// </summary>
		public virtual void Invalidate()
		{
			this._isLoaded = false;
		}

		/// <summary>
		/// Enumerates the held objects without loading them.
		/// </summary>
		internal abstract IEnumerable GetRawEnumerator();
	}
}
