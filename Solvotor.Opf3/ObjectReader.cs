using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Solvotor.Opf3.Mapping;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Reads objects one by one, from a storage's records or from a cache's objects.
	/// </summary>
	public sealed class ObjectReader<T> : IEnumerable<T>, IDisposable
	{
		private ObjectContext _context;
		private IDataReader _dataReader;
		private IEnumerator<T> _enumerator;
		private T _current;

		/// <summary>
		/// Raised for each record before its object is created; a handler may choose its type.
		/// </summary>
		public event PersistentTypeSelector FetchingStorageRecord;

		internal ObjectReader(ObjectContext context, IDataReader dataReader)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			if (dataReader == null)
				throw new ArgumentNullException("dataReader");

			this._context = context;
			this._dataReader = dataReader;
		}

		/// <summary>
		/// A reader over objects that are loaded already, for cache managers; an object the context
		/// has no state for is taken as loaded, with its current values.
		/// </summary>
		public ObjectReader(IEnumerable<T> objects)
		{
			if (objects == null)
				throw new ArgumentNullException("objects");

			this._enumerator = objects.GetEnumerator();
		}

		/// <summary>
		/// The context a cache manager's reader hands its objects to.
		/// </summary>
		internal ObjectContext Context
		{
			set
			{
				this._context = value;
			}
		}

		public bool Read()
		{
			if (this._enumerator != null)
			{
				if (!this._enumerator.MoveNext())
					return false;

				this._current = this._enumerator.Current;
				ObjectInfo oi = this._context.GetObjectInfo(this._current);
				if (oi.ObjectState == ObjectStates.None)
				{
					oi.ObjectState = ObjectStates.Loaded;
					oi.Values = ObjectContext.GetValues(this._current, TypeMapping.GetTypeMapping(this._current));
				}
				return true;
			}

			if (this._dataReader.IsClosed || !this._dataReader.Read())
			{
				this.Close();
				return false;
			}

			Type type = typeof(T);
			if (this._context.TypeSelector != null)
				type = this._context.TypeSelector.FetchPersistentType(this._dataReader) ?? type;
			if (this.FetchingStorageRecord != null)
			{
				FetchingStorageRecordEventArgs e = new FetchingStorageRecordEventArgs(this._dataReader, type);
				this.FetchingStorageRecord(this, e);
				type = e.PersistentType;
			}

			this._current = (T)this._context.CreateObject(type, this._dataReader);
			return true;
		}

		public T Current
		{
			get
			{
				return this._current;
			}
		}

		public void Close()
		{
			if (this._dataReader != null)
				this._dataReader.Close();
		}

		public void Dispose()
		{
			this.Close();
		}

		public IEnumerator<T> GetEnumerator()
		{
			try
			{
				while (this.Read())
					yield return this._current;
			}
			finally
			{
				this.Close();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
	}
}
