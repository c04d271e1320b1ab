using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A unique index was violated.
	/// </summary>
	[Serializable]
	public class IndexViolationException : StorageConstraintException
	{
		public IndexViolationException(string message, Exception inner, IQuery query)
			: base(message, inner, query)
		{
		}
	}
}
