using System;
using System.Collections.Generic;
using Solvotor.Opf3.Query.OPathParser;

namespace Solvotor.Opf3.Query
{
	/// <summary>
	/// Loads or deletes the objects of a type by the conditions and sort members in Items.
	/// </summary>
	[Serializable]
	public sealed class ObjectExpression : Expression
	{
		private Type _persistentType;
		private PersistentAttribute _persistentAttribute;
		private List<OEItem> _items = new List<OEItem>();

		internal ObjectExpression(QueryTypes queryType, Type persistentType, PersistentAttribute persistentAttribute)
			: base(queryType)
		{
			this._persistentType = persistentType;
			this._persistentAttribute = persistentAttribute;
		}

		public Type PersistentType
		{
			get
			{
				return this._persistentType;
			}
		}

		public PersistentAttribute PersistentAttribute
		{
			get
			{
				return this._persistentAttribute;
			}
		}

		public List<OEItem> Items
		{
			get
			{
				return this._items;
			}
		}
	}
}
