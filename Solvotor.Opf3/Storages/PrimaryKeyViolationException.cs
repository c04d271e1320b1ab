using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A primary key was violated.
	/// </summary>
	[Serializable]
	public class PrimaryKeyViolationException : StorageConstraintException
	{
		public PrimaryKeyViolationException(string message, Exception inner, IQuery query)
			: base(message, inner, query)
		{
		}
	}
}
