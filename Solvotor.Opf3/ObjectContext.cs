using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using Solvotor.Opf3.Caching;
using Solvotor.Opf3.Concurrency;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Relations;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Loads objects from a storage and persists their changes, keeping each object's ObjectInfo.
	/// </summary>
	public class ObjectContext
	{
		private IStorage _storage;
		private ObjectPersister _objectPersister;
		private ConditionalWeakTable<object, ObjectInfo> _objectInfos = new ConditionalWeakTable<object, ObjectInfo>();
		private List<IPersistentQueriesProvider> _persistentQueriesProviders = new List<IPersistentQueriesProvider>();
		private HashSet<object> _checkedForModification = new HashSet<object>(ReferenceEqualityComparer.Instance);
		private IConcurrencyManager _concurrencyManager;
		private ICacheManager _cacheManager;
		private IPersistentFactory _persistentFactory;
		private IPersistentTypeSelector _typeSelector;

		/// <summary>
		/// Raised before an object is inserted, updated or deleted.
		/// </summary>
		public event EventHandler<BeforeObjectPersistingEventArgs> ObjectPersisting;

		/// <summary>
		/// Raised after an object is inserted, updated or deleted, or failed to be.
		/// </summary>
		public event EventHandler<ObjectPersistedEventArgs> ObjectPersisted;

		public ObjectContext(IStorage storage)
		{
			if (storage == null)
				throw new ArgumentNullException("storage");

			this._storage = storage;
			this._objectPersister = new ObjectPersister(this);
		}

		#region Properties

		public IStorage Storage
		{
			get
			{
				return this._storage;
			}
		}

		public ObjectPersister ObjectPersister
		{
			get
			{
				return this._objectPersister;
			}
		}

		public IConcurrencyManager ConcurrencyManager
		{
			get
			{
				return this._concurrencyManager;
			}
			set
			{
				this._concurrencyManager = value;
			}
		}

		/// <summary>
		/// Asked for objects before the storage; told of each object loaded from the storage.
		/// </summary>
		public ICacheManager CacheManager
		{
			get
			{
				return this._cacheManager;
			}
			set
			{
				this._cacheManager = value;
			}
		}

		/// <summary>
		/// Creates the loaded objects instead of their constructor without arguments.
		/// </summary>
		public IPersistentFactory PersistentFactory
		{
			get
			{
				return this._persistentFactory;
			}
			set
			{
				this._persistentFactory = value;
			}
		}

		/// <summary>
		/// Picks the type of object created for each record loaded.
		/// </summary>
		public IPersistentTypeSelector TypeSelector
		{
			get
			{
				return this._typeSelector;
			}
			set
			{
				this._typeSelector = value;
			}
		}

		/// <summary>
		/// Providers of the insert, update and delete queries of their types.
		/// </summary>
		public List<IPersistentQueriesProvider> PersistentQueriesProviders
		{
			get
			{
				return this._persistentQueriesProviders;
			}
		}

		#endregion

		#region Loading

		public ObjectReader<T> GetObjectReader<T>(IQuery query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			ObjectReader<T> reader = null;
			if (this._cacheManager != null)
				reader = this._cacheManager.GetObjectReader<T>(this, query);
			if (reader != null)
				reader.Context = this;

			return reader ?? this._storage.ExecuteReader<T>(this, query);
		}

		public ObjectSet<T> GetObjectSet<T>(IQuery query)
		{
			ObjectSet<T> set = new ObjectSet<T>();
			((ICustomPersister)set).Load(this, query);
			return set;
		}

		/// <summary>
		/// The selector is raised for each record and may choose the type of its object.
		/// </summary>
		public ObjectSet<T> GetObjectSet<T>(PersistentTypeSelector selector, IQuery query)
		{
			ObjectReader<T> reader = this.GetObjectReader<T>(query);
			reader.FetchingStorageRecord += selector;

			ObjectSet<T> set = new ObjectSet<T>();
			set.Load(reader, -1);
			return set;
		}

		/// <summary>
		/// Adds the loaded objects to the list.
		/// </summary>
		public void GetObjectList<T>(IList<T> list, IQuery query)
		{
			if (list == null)
				throw new ArgumentNullException("list");

			using (ObjectReader<T> reader = this.GetObjectReader<T>(query))
			{
				while (reader.Read())
					list.Add(reader.Current);
			}
		}

		/// <summary>
		/// Returns the first object loaded, or the default of T when there is none.
		/// </summary>
		public T GetObject<T>(IQuery query)
		{
			using (ObjectReader<T> reader = this.GetObjectReader<T>(query))
			{
				return reader.Read() ? reader.Current : default(T);
			}
		}

		/// <summary>
		/// Creates and fills the object of a record.
		/// </summary>
		internal object CreateObject(Type type, IDataRecord record)
		{
			TypeMapping mapping = TypeMapping.GetTypeMapping(type);
			CheckRights(mapping, PersistentRights.Load);

			object obj;
			if (mapping.IsAnonymousType)
				obj = RuntimeHelpers.GetUninitializedObject(type);
			else if (this._persistentFactory != null)
				obj = this._persistentFactory.CreateInstance(type, new object[0]);
			else
				obj = ObjectPool.Current.GetObject(type);

			IObjectNotification notification = obj as IObjectNotification;
			if (notification != null)
				notification.OnBeforePopulated(new ObjectNotificationEventArgs(this));

			IPartialPersist partial = obj as IPartialPersist;
			IDynamicExtensible extensible = obj as IDynamicExtensible;
			ICustomDataTypesStorage customDataTypes = this._storage as ICustomDataTypesStorage;
			for (int i = 0; i < record.FieldCount; i++)
			{
				IMemberInfo mi = mapping.Members.GetMemberInfoByField(record.GetName(i));
				if (mi == null)
				{
					if (extensible != null)
						extensible.UnknownFields[record.GetName(i)] = this._storage.ResolveStorageNullValue(record.GetValue(i), null);
					continue;
				}
				if (partial != null && !partial.IsMemberToPersist(mi.Name, PersistentOperations.Load))
					continue;

				object value = this._storage.ResolveStorageNullValue(record.GetValue(i), mi.MemberType);
				if (customDataTypes != null)
					value = customDataTypes.ChangeFromDataType(value, mi.MemberType);
				mi.SetValue(obj, value);
			}

			ObjectInfo oi = this.GetObjectInfo(obj);
			oi.ObjectState = ObjectStates.Loaded;
			oi.Values = GetValues(obj, mapping);
			this.ConnectRelations(obj, mapping);

			if (notification != null)
				notification.OnAfterPopulated(new ObjectNotificationEventArgs(this));
			if (this._concurrencyManager != null)
				this._concurrencyManager.OnAfterLoad(obj, new ConcurrencyManagerEventArgs(oi, this));
			if (this._cacheManager != null)
				this._cacheManager.AddPersistentObject(obj);

			return obj;
		}

		/// <summary>
		/// Gives each relation holder of the object its parent, relation and this context.
		/// </summary>
		internal void ConnectRelations(object obj, TypeMapping mapping)
		{
			foreach (IRelationInfo ri in mapping.Relations)
			{
				ObjectHolderBase holder = ri.GetObjectHolder(obj);
				if (holder == null)
					continue;

				holder.Parent = obj;
				holder.RelationAttribute = ri.RelationAttribute;
				holder.ObjectContext = this;
			}
		}

		internal static void CheckRights(TypeMapping mapping, PersistentRights right)
		{
			if ((mapping.PersistentAttribute.Rights & right) != right)
				throw new NotSupportedException("The rights of type " + mapping.PersistentType + " don't allow " + right + ".");
		}

		#endregion

		#region Persisting

		/// <summary>
		/// Inserts, updates or deletes the object as its state asks; with FirstLevel or
		/// FullObjectGraph its relations too.
		/// </summary>
		public void PersistChanges<T>(T obj, PersistDepths persistDepth)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			this._objectPersister.PersistChanges(obj, persistDepth);
		}

		/// <summary>
		/// The object is deleted the next time it is persisted.
		/// </summary>
		public void MarkForDeletion(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			IObjectNotification notification = obj as IObjectNotification;
			if (notification != null)
				notification.OnBeforeMarkDeleted(new ObjectNotificationEventArgs(this));

			this.GetObjectInfo(obj).MarkedForDeletion = true;

			if (notification != null)
				notification.OnAfterMarkDeleted(new ObjectNotificationEventArgs(this));
		}

		internal void OnObjectPersisting(BeforeObjectPersistingEventArgs e)
		{
			if (this.ObjectPersisting != null)
				this.ObjectPersisting(this, e);
		}

		internal void OnObjectPersisted(ObjectPersistedEventArgs e)
		{
			if (this.ObjectPersisted != null)
				this.ObjectPersisted(this, e);
		}

		#endregion

		#region Object information

		public ObjectInfo GetObjectInfo(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			ISelfContainingObject selfContaining = obj as ISelfContainingObject;
			if (selfContaining == null)
				return this._objectInfos.GetValue(obj, o => new ObjectInfo());

			if (selfContaining.ObjectInfo == null)
				selfContaining.ObjectInfo = new ObjectInfo();

			return selfContaining.ObjectInfo;
		}

		/// <summary>
		/// Whether the object differs from its stored row; with deep, or one of its loaded related
		/// objects does, or one was removed from a relation.
		/// </summary>
		public bool IsModified(object obj, bool deep)
		{
			ObjectInfo oi = this.GetObjectInfo(obj);
			if (oi.MarkedForDeletion || oi.Values == null)
				return true;

			TypeMapping mapping = TypeMapping.GetTypeMapping(obj);
			object[] values = GetValues(obj, mapping);
			for (int i = 0; i < values.Length; i++)
			{
				if (!object.Equals(ToSimpleValue(values[i]), ToSimpleValue(oi.Values[i])))
					return true;
			}

			if (!deep || !this._checkedForModification.Add(obj))
				return false;

			try
			{
				foreach (IRelationInfo ri in mapping.Relations)
				{
					ObjectHolderBase holder = ri.GetObjectHolder(obj);
					if (holder != null && (holder.HasModifiedObjects(this) || holder.HasRemovedObjects()))
						return true;
				}
				return false;
			}
			finally
			{
				this._checkedForModification.Remove(obj);
			}
		}

		/// <summary>
		/// The mapped members' values; user defined types are cloned so later changes to them show.
		/// </summary>
		internal static object[] GetValues(object obj, TypeMapping mapping)
		{
			object[] values = new object[mapping.Members.Count];
			for (int i = 0; i < values.Length; i++)
			{
				object value = mapping.Members[i].GetValue(obj);
				ICloneable cloneable = value as IUserDefinedType;
				values[i] = cloneable != null ? cloneable.Clone() : value;
			}
			return values;
		}

		private static object ToSimpleValue(object value)
		{
			IUserDefinedType udt = value as IUserDefinedType;
			return udt != null ? udt.ToSimpleDataType() : value;
		}

		#endregion
	}
}
