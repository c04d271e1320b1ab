using System;

namespace Solvotor.Opf3.Query
{
	/// <summary>
	/// Inserts, updates or deletes one object.
	/// </summary>
	[Serializable]
	public sealed class PersistentObjectExpression : Expression
	{
		private object _obj;

		internal PersistentObjectExpression(QueryTypes queryType, object obj)
			: base(queryType)
		{
			this._obj = obj;
		}

		public object Object
		{
			get
			{
				return this._obj;
			}
		}
	}
}
