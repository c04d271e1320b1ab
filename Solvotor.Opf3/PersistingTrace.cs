using System.Collections.Generic;

namespace Solvotor.Opf3
{
	/// <summary>
	/// The objects persisted so far in one call, so each is persisted once.
	/// </summary>
	public sealed class PersistingTrace
	{
		private HashSet<object> _objects = new HashSet<object>(ReferenceEqualityComparer.Instance);

		internal PersistingTrace()
		{
		}

		/// <summary>
		/// Returns false when the object was persisted in this call already.
		/// </summary>
		internal bool Add(object obj)
		{
			return this._objects.Add(obj);
		}
	}
}
