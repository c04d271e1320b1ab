using System;
using System.Data;

namespace Solvotor.Opf3
{
	/// <summary>
	/// Raised for each record read; a handler may set the type of object created for it.
	/// </summary>
	public sealed class FetchingStorageRecordEventArgs : EventArgs
	{
		private IDataRecord _dataRecord;
		private Type _persistentType;

		internal FetchingStorageRecordEventArgs(IDataRecord dataRecord, Type persistentType)
		{
			this._dataRecord = dataRecord;
			this._persistentType = persistentType;
		}

		public IDataRecord DataRecord
		{
			get
			{
				return this._dataRecord;
			}
		}

		public Type PersistentType
		{
			get
			{
				return this._persistentType;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				this._persistentType = value;
			}
		}
	}
}
