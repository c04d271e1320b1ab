using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A constraint of the storage was violated.
	/// </summary>
	[Serializable]
	public class StorageConstraintException : StorageException
	{
		public StorageConstraintException(string message, Exception inner, IQuery query)
			: base(message, inner, query)
		{
		}
	}
}
