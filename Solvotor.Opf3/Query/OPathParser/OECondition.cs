using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	/// <summary>
	/// Either one comparison (member, comparer, parameter or member) or a parenthesized group of
	/// conditions and concats.
	/// </summary>
	[Serializable]
	public sealed class OECondition : OEItem
	{
		internal OECondition()
		{
		}
	}
}
