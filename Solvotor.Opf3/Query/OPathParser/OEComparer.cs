using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OEComparer : OEItem
	{
		private string _value;

		/// <summary>
		/// One of =, &lt;&gt;, &lt;, &lt;=, &gt;, &gt;= and Like.
		/// </summary>
		internal OEComparer(string value)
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
