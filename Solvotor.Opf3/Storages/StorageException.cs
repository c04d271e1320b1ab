using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A storage failed to run a query. Query is the query that failed.
	/// </summary>
	[Serializable]
	public class StorageException : Exception
	{
		[NonSerialized]
		private IQuery _query;

		public StorageException(string message, Exception inner, IQuery query)
			: base(message, inner)
		{
			this._query = query;
		}

		public IQuery Query
		{
			get
			{
				return this._query;
			}
		}
	}
}
