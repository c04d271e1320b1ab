using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A foreign key was violated: the parent row is missing or child rows exist.
	/// </summary>
	[Serializable]
	public class ForeignKeyViolationException : StorageConstraintException
	{
		public ForeignKeyViolationException(string message, Exception inner, IQuery query)
			: base(message, inner, query)
		{
		}
	}
}
