using System;
using System.Collections.ObjectModel;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// The command builders of a storage, asked in the order they were added.
	/// </summary>
	public sealed class StorageCommandBuilderCollection : Collection<IStorageCommandBuilder>
	{
		private IStorage _storage;

		public StorageCommandBuilderCollection(IStorage storage)
		{
			if (storage == null)
				throw new ArgumentNullException("storage");

			this._storage = storage;
		}

		/// <summary>
		/// Returns the first builder that supports the query.
		/// </summary>
		public IStorageCommandBuilder GetStorageCommandBuilder(IQuery query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			foreach (IStorageCommandBuilder builder in this)
			{
				if (builder.IsSupported(this._storage, query))
					return builder;
			}

			throw new NotSupportedException("No command builder of the storage supports the query " + query.GetType() + ".");
		}
	}
}
