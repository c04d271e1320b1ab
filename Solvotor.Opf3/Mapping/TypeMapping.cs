/*
 * Builds and caches, per persistent type, the lists of mapped members and relations.
 * GetTypeMapping looks in the cache first and otherwise asks each registered provider until one
 * returns a PersistentAttribute; that provider then supplies the field and relation attributes of
 * every member. A mapping is built once and shared by all callers, and the relations it creates
 * hold a reference to it while it is still being constructed, resolving other types only later.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Solvotor.Opf3.Mapping.Providers;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// How a persistent type maps to its entity: built once per type by the first provider that
	/// knows the type.
	/// </summary>
	public sealed class TypeMapping
	{
		/// <summary>
		/// Starts with the attribute provider; providers added later are only consulted for types
		/// not yet cached, as nothing in this class ever removes a cached mapping.
		/// </summary>
		private static readonly List<ITypeMappingProvider> _providers = new List<ITypeMappingProvider>() { new AttributeTypeMappingProvider() };
		private static readonly ConcurrentDictionary<Type, TypeMapping> _mappings = new ConcurrentDictionary<Type, TypeMapping>();

		private readonly Type _persistentType;
		private readonly PersistentAttribute _persistentAttribute;
		private readonly MemberInfoCollection _members;
		private readonly RelationInfoCollection _relations;

		private TypeMapping(Type type, PersistentAttribute persistentAttribute, ITypeMappingProvider provider)
		{
			this._persistentType = type;
			this._persistentAttribute = persistentAttribute;

			List<IMemberInfo> members = new List<IMemberInfo>();
			List<IRelationInfo> relations = new List<IRelationInfo>();
			HashSet<string> properties = new HashSet<string>();
			// Walks from the type itself up to, but not including, object, taking only members
			// declared on each level. Property names are remembered, so a property a subclass
			// redeclares is mapped once, from the most derived level; indexers are skipped.
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				foreach (System.Reflection.MemberInfo member in t.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					Type memberType = member is PropertyInfo ? ((PropertyInfo)member).PropertyType : member is FieldInfo ? ((FieldInfo)member).FieldType : null;
					// A property overridden in a subclass is mapped there only.
					if (memberType == null || (member is PropertyInfo && (((PropertyInfo)member).GetIndexParameters().Length > 0 || !properties.Add(member.Name))))
						continue;

					// Members whose type derives from ObjectHolderBase are relations, never field
					// mappings; the holder's first generic argument is the related type, and a
					// holder without a relation attribute is ignored.
					if (typeof(ObjectHolderBase).IsAssignableFrom(memberType))
					{
						Type relatedType = memberType.GetGenericArguments()[0];
						RelationAttribute relationAttribute = provider.GetMemberRelationAttribute(type, member, relatedType);
						if (relationAttribute != null)
						{
							// An unnamed relation takes the member's name, which is what
							// Relations.GetRelationMapping(string) matches against.
							if (relationAttribute.Name == null)
								relationAttribute.Name = member.Name;
							relations.Add(new RelationInfo(this, member, relatedType, relationAttribute));
						}
						continue;
					}

					FieldAttribute fieldAttribute = provider.GetMemberFieldAttribute(type, member);
					if (fieldAttribute != null)
						members.Add(new MemberMapping(member, fieldAttribute));
				}
			}

			this._members = new MemberInfoCollection(members);
			this._relations = new RelationInfoCollection(relations, null);
		}

		/// <summary>
		/// The providers asked, in order; the first that gives a PersistentAttribute maps the type.
		/// </summary>
		public static List<ITypeMappingProvider> Providers
		{
			get
			{
				return _providers;
			}
		}

		public static TypeMapping GetTypeMapping(object obj)
		{
			if (obj == null)
				throw new ArgumentNullException("obj");

			return GetTypeMapping(obj.GetType());
		}

		public static TypeMapping GetTypeMapping(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			TypeMapping mapping;
			if (_mappings.TryGetValue(type, out mapping))
				return mapping;

			// The loop runs over a copy of the provider list, so changing the list does not
			// disturb the enumeration.
			foreach (ITypeMappingProvider provider in _providers.ToArray())
			{
				PersistentAttribute attribute = provider.GetPersistentAttribute(type);
				if (attribute != null)
					return _mappings.GetOrAdd(type, new TypeMapping(type, attribute, provider));
			}

			throw new ArgumentException("Type " + type + " has no persistent mapping.");
		}

		public static bool HasPersistentMapping(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			// Answers without building a mapping: a cached type, or any provider returning an
			// attribute, means true.
			if (_mappings.ContainsKey(type))
				return true;

			foreach (ITypeMappingProvider provider in _providers.ToArray())
			{
				if (provider.GetPersistentAttribute(type) != null)
					return true;
			}
			return false;
		}

		public PersistentAttribute PersistentAttribute
		{
			get
			{
				return this._persistentAttribute;
			}
		}

		public Type PersistentType
		{
			get
			{
				return this._persistentType;
			}
		}

		public IMemberInfoCollection Members
		{
			get
			{
				return this._members;
			}
		}

		public IRelationInfoCollection Relations
		{
			get
			{
				return this._relations;
			}
		}

		/// <summary>
		/// Anonymous types are only read: their objects are created without a constructor.
		/// </summary>
		public bool IsAnonymousType
		{
			get
			{
				return IsAnonymous(this._persistentType);
			}
		}

		/// <summary>
		/// Both tests are needed: closures and iterators are compiler-generated too, and the name
		/// test alone could match an ordinary class.
		/// </summary>
		internal static bool IsAnonymous(Type type)
		{
			return Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute)) && type.Name.Contains("AnonymousType");
		}
	}
}
