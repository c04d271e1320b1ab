/*
 * Collection of member infos with the same lookups as the identifier collection, plus
 * GetIdentifierMemberMappings, which returns an IIdentifierMemberInfoCollection.
 */
using System.Collections;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	public interface IMemberInfoCollection : IEnumerable<IMemberInfo>
	{
		bool Contains(IMemberInfo item);
		void CopyTo(IMemberInfo[] array, int arrayIndex);
		int Count { get; }
		IIdentifierMemberInfoCollection GetIdentifierMemberMappings();
		IMemberInfo GetMemberInfoByField(string fieldName);
		IMemberInfo GetMemberInfoByName(string memberName);
		bool IsReadOnly { get; }
		IMemberInfo this[int index] { get; }
	}
}
