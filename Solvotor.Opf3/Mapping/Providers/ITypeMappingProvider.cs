/*
 * Supplies mapping attributes: the persistent attribute for a type, the field attribute for a
 * member, and the relation attribute for a member toward a related type.
 */
using System;
using System.Reflection;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping.Providers
{
	public interface ITypeMappingProvider
	{
		PersistentAttribute GetPersistentAttribute(Type type);
		
		FieldAttribute GetMemberFieldAttribute(Type type, MemberInfo member);
        
		RelationAttribute GetMemberRelationAttribute(Type type, MemberInfo member, Type relatedType);
	}
}
