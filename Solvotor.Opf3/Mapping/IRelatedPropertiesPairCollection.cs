/*
 * Indexable, countable collection of related property pairs, with Contains, CopyTo and IsReadOnly
 * in the style of ICollection.
 */
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	public interface IRelatedPropertiesPairCollection : IEnumerable<IRelatedPropertiesPair>
	{
		bool Contains(IRelatedPropertiesPair item);
		void CopyTo(IRelatedPropertiesPair[] array, int arrayIndex);
		int Count { get; }
		bool IsReadOnly { get; }
		IRelatedPropertiesPair this[int index] { get; }
	}
}
