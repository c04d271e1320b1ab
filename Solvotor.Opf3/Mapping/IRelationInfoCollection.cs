/*
 * Collection of relation infos that can be looked up by related type, which returns a per-type
 * collection, or by name; InvalidateAll takes an object.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	public interface IRelationInfoCollection : IEnumerable<IRelationInfo>
	{
		bool Contains(IRelationInfo item);
		void CopyTo(IRelationInfo[] array, int arrayIndex);
		int Count { get; }
		ITypeRelationInfoCollection GetRelationMapping(Type type);
		IRelationInfo GetRelationMapping(string name);
		bool IsReadOnly { get; }
		IRelationInfo this[int index] { get; }
		void InvalidateAll(object obj);
	}
}
