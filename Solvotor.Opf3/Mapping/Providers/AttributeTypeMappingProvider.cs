/*
 * Supplies the default mapping, read straight from attributes on the class and its members,
 * inherited attributes included. Each lookup looks only at the class or member it is given.
 */
using System;
using System.Reflection;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping.Providers
{
	/// <summary>
	/// Maps the classes marked with PersistentAttribute, FieldAttribute and RelationAttribute.
	/// </summary>
	public sealed class AttributeTypeMappingProvider : ITypeMappingProvider
	{
		public PersistentAttribute GetPersistentAttribute(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			// Null when the attribute is absent, which makes TypeMapping try the next provider.
			return (PersistentAttribute)Attribute.GetCustomAttribute(type, typeof(PersistentAttribute), true);
		}

		public FieldAttribute GetMemberFieldAttribute(Type type, MemberInfo member)
		{
			return (FieldAttribute)Attribute.GetCustomAttribute(member, typeof(FieldAttribute), true);
		}

		public RelationAttribute GetMemberRelationAttribute(Type type, MemberInfo member, Type relatedType)
		{
			return (RelationAttribute)Attribute.GetCustomAttribute(member, typeof(RelationAttribute), true);
		}
	}
}
