using System;
using System.Collections.Generic;

namespace Solvotor.Opf3.Query.OPathParser
{
	/// <summary>
	/// An item of a parsed OPath expression; conditions and sort members hold their parts in Items.
	/// </summary>
	[Serializable]
	public abstract class OEItem
	{
		private List<OEItem> _items = new List<OEItem>();

		public List<OEItem> Items
		{
			get
			{
				return this._items;
			}
		}
	}
}
