/*
 * Collection of identifier member infos with enumeration, indexing, count, Contains and CopyTo,
 * and lookup by field name or member name.
 */
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	public interface IIdentifierMemberInfoCollection : IEnumerable<IMemberInfo>
	{
		bool Contains(IMemberInfo item);
		void CopyTo(IMemberInfo[] array, int arrayIndex);
		int Count { get; }
		IMemberInfo GetMemberInfoByField(string fieldName);
		IMemberInfo GetMemberInfoByName(string memberName);
		bool IsReadOnly { get; }
		IMemberInfo this[int index] { get; }
	}
}
