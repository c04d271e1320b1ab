/*
 * Lists the relations of a persistent type and derives narrower lists of the same kind: the
 * relations to one related type, or a single relation found by name.
 */
using System;
using System.Collections.Generic;
using Solvotor.Opf3.Relations;

namespace Solvotor.Opf3.Mapping
{
	/// <summary>
	/// The relations of a type; the relations to one related type are a collection of the same kind.
	/// </summary>
	internal sealed class RelationInfoCollection : MappingCollection<IRelationInfo>, IRelationInfoCollection, ITypeRelationInfoCollection
	{
		private readonly Type _relatedType;

		public RelationInfoCollection(IEnumerable<IRelationInfo> items, Type relatedType)
			: base(items)
		{
			this._relatedType = relatedType;
		}

		public ITypeRelationInfoCollection GetRelationMapping(Type type)
		{
			// A new collection is built on every call; RelatedType is the asked type here and null
			// on a type's full list.
			List<IRelationInfo> relations = new List<IRelationInfo>();
			foreach (RelationInfo ri in this)
			{
				if (ri.ChildType == type)
					relations.Add(ri);
			}
			return new RelationInfoCollection(relations, type);
		}

		public IRelationInfo GetRelationMapping(string name)
		{
			return this.Find(ri => ri.RelationAttribute.Name == name);
		}

		/// <summary>
		/// Objects whose holder is null for a relation are skipped.
		/// </summary>
		public void InvalidateAll(object obj)
		{
			foreach (IRelationInfo ri in this)
			{
				ObjectHolderBase holder = ri.GetObjectHolder(obj);
				if (holder != null)
					holder.Invalidate();
			}
		}

		public Type RelatedType
		{
			get
			{
				return this._relatedType;
			}
		}
	}
}
