using System;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// The mapped members of a type; the identifier subset is a collection of the same kind.
	/// </summary>
	internal sealed class MemberInfoCollection : MappingCollection<IMemberInfo>, IMemberInfoCollection, IIdentifierMemberInfoCollection
	{
		private MemberInfoCollection _identifiers;

		public MemberInfoCollection(IEnumerable<IMemberInfo> items)
			: base(items)
		{
		}

		public IIdentifierMemberInfoCollection GetIdentifierMemberMappings()
		{
			if (this._identifiers == null)
			{
				List<IMemberInfo> identifiers = new List<IMemberInfo>();
				foreach (IMemberInfo mi in this)
				{
					if (mi.FieldAttribute.Identifier)
						identifiers.Add(mi);
				}
				this._identifiers = new MemberInfoCollection(identifiers);
			}
			return this._identifiers;
		}

		/// <summary>
		/// Storages may change the case of field names, so the field is matched ignoring case.
		/// </summary>
		public IMemberInfo GetMemberInfoByField(string fieldName)
		{
			return this.Find(mi => string.Equals(mi.FieldAttribute.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
		}

		public IMemberInfo GetMemberInfoByName(string memberName)
		{
			return this.Find(mi => mi.Name == memberName);
		}
	}
}
