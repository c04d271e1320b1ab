/*
 * Relation infos grouped under one RelatedType and searchable by relation name;
 * IRelationInfoCollection.GetRelationMapping(Type) returns this type.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	public interface ITypeRelationInfoCollection : IEnumerable<IRelationInfo>
	{
		bool Contains(IRelationInfo item);
		void CopyTo(IRelationInfo[] array, int arrayIndex);
		int Count { get; }
		IRelationInfo GetRelationMapping(string name);
		bool IsReadOnly { get; }
		IRelationInfo this[int index] { get; }
		Type RelatedType { get; }
	}
}
