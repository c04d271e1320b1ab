/*
 * Holds the member pairs that join a parent type to a related type, parsed from the text of a
 * relation attribute. Each pair couples a mapped member of the parent mapping with a mapped member
 * of the child mapping.
 */
using System;
using System.Collections.Generic;

namespace Solvotor.Opf3.Mapping
{
	internal sealed class RelatedPropertiesPair : IRelatedPropertiesPair
	{
		private readonly IMemberInfo _parentMember;
		private readonly IMemberInfo _childMember;

		public RelatedPropertiesPair(IMemberInfo parentMember, IMemberInfo childMember)
		{
			this._parentMember = parentMember;
			this._childMember = childMember;
		}

		public IMemberInfo ChildMember
		{
			get
			{
				return this._childMember;
			}
		}

		public IMemberInfo ParentMember
		{
			get
			{
				return this._parentMember;
			}
		}
	}

	internal sealed class RelatedPropertiesPairCollection : MappingCollection<IRelatedPropertiesPair>, IRelatedPropertiesPairCollection
	{
		/// <summary>
		/// Reads pairs written as "ParentMember = ChildMember, …".
		/// </summary>
		public RelatedPropertiesPairCollection(string pairs, TypeMapping parent, TypeMapping child)
			: base(Parse(pairs, parent, child))
		{
		}

		/// <summary>
		/// "Id = OrderId, Code = Code" yields two pairs, (Id, OrderId) and (Code, Code), with the
		/// names trimmed. A part without '=' or with two of them throws, and so does an empty
		/// string, because it splits into a single part that has no '='.
		/// </summary>
		private static IEnumerable<IRelatedPropertiesPair> Parse(string pairs, TypeMapping parent, TypeMapping child)
		{
			foreach (string pair in pairs.Split(','))
			{
				string[] names = pair.Split('=');
				if (names.Length != 2)
					throw new ArgumentException("The related properties '" + pairs + "' must be written as 'ParentMember = ChildMember'.");

				yield return new RelatedPropertiesPair(GetMember(parent, names[0]), GetMember(child, names[1]));
			}
		}

		/// <summary>
		/// Relation members never appear in Members, so naming one throws just like an unmapped
		/// name.
		/// </summary>
		private static IMemberInfo GetMember(TypeMapping mapping, string name)
		{
			IMemberInfo mi = mapping.Members.GetMemberInfoByName(name.Trim());
			if (mi == null)
				throw new ArgumentException("Member " + name.Trim() + " is not mapped in type " + mapping.PersistentType + ".");

			return mi;
		}
	}
}
