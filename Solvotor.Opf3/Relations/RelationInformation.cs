/*
 * Read-only carrier of what a parent needs to supply its related objects itself: the parent, the
 * related type, the relation attribute and the context. Only the library can build one, since the
 * constructor is internal.
 */
using System;

namespace Solvotor.Opf3.Relations
{
	/// <summary>
	/// Passed to an IRelationsPopulateHelper parent that may supply the related objects itself.
	/// </summary>
	public sealed class RelationInformation
	{
		private object _parent;
		private Type _relatedType;
		private RelationAttribute _relationAttribute;
		private ObjectContext _context;

		internal RelationInformation(object parent, Type relatedType, RelationAttribute relationAttribute, ObjectContext context)
		{
			this._parent = parent;
			this._relatedType = relatedType;
			this._relationAttribute = relationAttribute;
			this._context = context;
		}

		public object Parent
		{
			get
			{
				return this._parent;
			}
		}

		public Type RelatedType
		{
			get
			{
				return this._relatedType;
			}
		}

		public RelationAttribute RelationAttribute
		{
			get
			{
				return this._relationAttribute;
			}
		}

		public ObjectContext Context
		{
			get
			{
				return this._context;
			}
		}
	}
}
