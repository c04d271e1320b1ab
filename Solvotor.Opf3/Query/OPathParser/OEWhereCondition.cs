/*
 * Marker item with no data of its own, constructed only within the assembly.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OEWhereCondition : OEItem
	{
		internal OEWhereCondition()
		{		   
		}
	}
}
