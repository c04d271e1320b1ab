/*
 * Parsed OPath item holding the concat token's text, fixed at construction.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OEConcat : OEItem
	{
		private string _value;

		internal OEConcat(string value)
		{
			this._value = value;
		}

		public string Value
		{
			get
			{
				return this._value;
			}
		}
	}
}
