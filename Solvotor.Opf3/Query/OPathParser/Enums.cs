/*
 * Sort orders for parsed OPath items, plus the internal token kinds the parser classifies.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public enum SortOrders
	{
		Ascending,
		Descending
	}

	[Serializable]
	internal enum TokenKinds
	{
		OpenParenthesis,
		CloseParenthesis,
		Member,
		Comparer,
		Parameter,
		Concat,
		Join,
		Command,
		SortBy,
		Unknown
	}
}
