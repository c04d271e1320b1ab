/*
 * Turns a relation of a parent object into OPath object expressions. PrepareQuery builds the load
 * query for the related objects, DeleteManyToMany removes the parent's link rows, and
 * SaveManyToMany inserts one link row per related object. All three look the relation up on the
 * parent's type mapping by the attribute's name. They express each key match as a member, "=" and
 * value condition, and AddCondition joins these with And. SqlStorageCommandBuilder later renders
 * these items as SQL.
 */
using System.Collections.Generic;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Query.OPathParser;

namespace Solvotor.Opf3.Relations
{
	/// <summary>
	/// Builds the queries of relations and writes the link rows of many-to-many relations.
	/// </summary>
	internal static class ObjectHolderUtility
	{
		/// <summary>
		/// The query that loads the parent's related objects: the holder's own query narrowed by the
		/// relation, or null while the holder has no parent. A holder's query that isn't an
		/// ObjectQuery is taken as it is.
		/// </summary>
		public static IQuery PrepareQuery<T>(RelationAttribute relationAttribute, IQuery query, object parent)
		{
			// A missing parent or attribute gives null, so callers must handle a null query.
			if (relationAttribute == null || parent == null)
				return null;
			// Any other query type, such as a SqlQuery, is returned unchanged, so the relation's
			// key conditions are not added to it.
			if (query != null && !(query is ObjectQuery<T>))
				return query;

			IRelationInfo ri = TypeMapping.GetTypeMapping(parent).Relations.GetRelationMapping(relationAttribute.Name);
			TypeMapping childMapping = ri.ChildTypeMapping;
			ObjectExpression expression = query != null ? ((ObjectQuery<T>)query).ToObjectExpression()
				: new ObjectExpression(QueryTypes.Load, childMapping.PersistentType, childMapping.PersistentAttribute);

			// The where item is found, or inserted first, so a query without conditions still gets
			// one.
			OEItem where = expression.Items.Find(item => item is OEWhereCondition);
			if (where == null)
				expression.Items.Insert(0, where = new OEWhereCondition());
			// The existing conditions are wrapped in one group because WriteConditions puts
			// parentheses around any item that is not a single comparison. For example, Name = {0}
			// Or Name = {1} becomes (… OR …) AND Orders.CustomerId = …. Without the group, the
			// added And would bind only to the last condition.
			if (where.Items.Count > 0)
			{
				OECondition group = new OECondition();
				group.Items.AddRange(where.Items);
				where.Items.Clear();
				where.Items.Add(group);
			}

			// With a link (weak) type, each weak pair adds a member-to-member join between a child
			// field and a link-table field. WriteMember adds every entity it meets to the FROM
			// list, so the link table joins the SELECT.
			if (relationAttribute.WeakPersistent != null)
			{
				foreach (IRelatedPropertiesPair pair in ri.WeakRelatedProperties)
					AddCondition(where, Member(pair.ParentMember, childMapping), Member(pair.ChildMember, ri.WeakTypeMapping));
			}
			// The parent's key values are compared on the link table when there is one, else on
			// the child table. A null parent value renders as IS NULL.
			TypeMapping relatedMapping = ri.WeakTypeMapping ?? childMapping;
			foreach (IRelatedPropertiesPair pair in ri.RelatedProperties)
				AddCondition(where, Member(pair.ChildMember, relatedMapping), new OEParameter(pair.ParentMember.GetValue(parent), pair.ParentMember.MemberType));

			return expression;
		}

		/// <summary>
		/// Deletes the link rows of the parent.
		/// </summary>
		public static void DeleteManyToMany<T>(IList<T> list, RelationAttribute relationAttribute, object parent, ObjectContext context)
		{
			IRelationInfo ri = TypeMapping.GetTypeMapping(parent).Relations.GetRelationMapping(relationAttribute.Name);
			TypeMapping weakMapping = ri.WeakTypeMapping;
			// The only condition is the parent's key on the link table, so every link row of this
			// parent is deleted.
			ObjectExpression expression = new ObjectExpression(QueryTypes.Delete, weakMapping.PersistentType, weakMapping.PersistentAttribute);
			OEWhereCondition where = new OEWhereCondition();
			expression.Items.Add(where);

			foreach (IRelatedPropertiesPair pair in ri.RelatedProperties)
				AddCondition(where, Member(pair.ChildMember, weakMapping), new OEParameter(pair.ParentMember.GetValue(parent), pair.ParentMember.MemberType));

			// This runs at once on the storage, inside its transaction only if one is active.
			context.Storage.ExecuteCommand(expression);
		}

		/// <summary>
		/// Writes a link row for each object of the list.
		/// </summary>
		public static void SaveManyToMany<T>(IList<T> list, RelationAttribute relationAttribute, object parent, ObjectContext context)
		{
			IRelationInfo ri = TypeMapping.GetTypeMapping(parent).Relations.GetRelationMapping(relationAttribute.Name);
			foreach (T obj in list)
			{
				// One new link object per related object: its parent-side fields come from the
				// parent, and its child-side fields come from obj. The key values are copied at
				// this point, so parent and children must already hold them.
				object link = ObjectPool.Current.GetObject(relationAttribute.WeakPersistent);
				foreach (IRelatedPropertiesPair pair in ri.RelatedProperties)
					pair.ChildMember.SetValue(link, pair.ParentMember.GetValue(parent));
				foreach (IRelatedPropertiesPair pair in ri.WeakRelatedProperties)
					pair.ChildMember.SetValue(link, pair.ParentMember.GetValue(obj));

				// Flat depth saves just the link row, not the objects it points to.
				context.PersistChanges<object>(link, PersistDepths.Flat);
			}
		}

		private static OEMember Member(IMemberInfo mi, TypeMapping mapping)
		{
			return new OEMember(mi.Name, mi.FieldAttribute, mapping.PersistentAttribute);
		}

		private static void AddCondition(OEItem where, OEMember member, OEItem value)
		{
			// And goes only between conditions, never before the first one.
			if (where.Items.Count > 0)
				where.Items.Add(new OEConcat("And"));

			OECondition condition = new OECondition();
			condition.Items.Add(member);
			condition.Items.Add(new OEComparer("="));
			condition.Items.Add(value);
			where.Items.Add(condition);
		}
	}
}
