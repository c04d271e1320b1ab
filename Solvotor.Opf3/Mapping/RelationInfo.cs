/*
 * Describes one relation of a persistent type: the holder member on the parent, the related type
 * and its relation attribute. The mappings of the related and weak types, and the parsed member
 * pairs, are fetched only when first asked for, so building one type's mapping never needs
 * another's.
 */
using System;
using System.Reflection;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// A holder member of a persistent type. The related mappings are looked up on first use, as
	/// the related types may point back at this one.
	/// </summary>
	internal sealed class RelationInfo : IRelationInfo
	{
		private readonly TypeMapping _parentTypeMapping;
		private readonly System.Reflection.MemberInfo _member;
		private readonly Type _childType;
		private readonly RelationAttribute _relationAttribute;
		private IRelatedPropertiesPairCollection _relatedProperties;
		private IRelatedPropertiesPairCollection _weakRelatedProperties;

		public RelationInfo(TypeMapping parentTypeMapping, System.Reflection.MemberInfo member, Type childType, RelationAttribute relationAttribute)
		{
			this._parentTypeMapping = parentTypeMapping;
			this._member = member;
			this._childType = childType;
			this._relationAttribute = relationAttribute;
		}

		internal Type ChildType
		{
			get
			{
				return this._childType;
			}
		}

		public TypeMapping ChildTypeMapping
		{
			get
			{
				// Fetched from the shared cache on every call rather than stored in a field.
				return TypeMapping.GetTypeMapping(this._childType);
			}
		}

		/// <summary>
		/// Reads the holder by reflection from the property or field; callers treat a null holder
		/// as a relation not set up on that object.
		/// </summary>
		public ObjectHolderBase GetObjectHolder(object obj)
		{
			PropertyInfo property = this._member as PropertyInfo;
			if (property != null)
				return (ObjectHolderBase)property.GetValue(obj, null);

			return (ObjectHolderBase)((FieldInfo)this._member).GetValue(obj);
		}

		public TypeMapping ParentTypeMapping
		{
			get
			{
				return this._parentTypeMapping;
			}
		}

		public IRelatedPropertiesPairCollection RelatedProperties
		{
			get
			{
				// With a weak type the parent's members pair with the weak type's members,
				// otherwise with the child's; the result is kept after the first parse.
				if (this._relatedProperties == null)
					this._relatedProperties = new RelatedPropertiesPairCollection(this._relationAttribute.RelatedProperties,
						this._parentTypeMapping, this.WeakTypeMapping ?? this.ChildTypeMapping);

				return this._relatedProperties;
			}
		}

		public RelationAttribute RelationAttribute
		{
			get
			{
				return this._relationAttribute;
			}
		}

		public IRelatedPropertiesPairCollection WeakRelatedProperties
		{
			get
			{
				// Pairs child members with weak-type members; stays null, and is checked again on
				// each call, when the relation names no weak type.
				if (this._weakRelatedProperties == null && this._relationAttribute.WeakPersistent != null)
					this._weakRelatedProperties = new RelatedPropertiesPairCollection(this._relationAttribute.WeakRelatedProperties,
						this.ChildTypeMapping, this.WeakTypeMapping);

				return this._weakRelatedProperties;
			}
		}

		public TypeMapping WeakTypeMapping
		{
			get
			{
				if (this._relationAttribute.WeakPersistent == null)
					return null;

				return TypeMapping.GetTypeMapping(this._relationAttribute.WeakPersistent);
			}
		}
	}
}
