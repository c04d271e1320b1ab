/*
 * Parsed sort item; the field initializer defaults to Ascending, but the only constructor always
 * overwrites it.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OESortByMember : OEItem
	{
		private SortOrders _sortOrder = SortOrders.Ascending;

		internal OESortByMember(SortOrders sortOrder)
		{
			this._sortOrder = sortOrder; 
		}

		public SortOrders SortOrder
		{
			get
			{
				return this._sortOrder;
			}
		}
	}
}
