/*
 * Holds one parameter value of an OPath condition together with the mapped type of the member it
 * is compared to.
 */
using System;

namespace Solvotor.Opf3.Query.OPathParser
{
	[Serializable]
	public sealed class OEParameter : OEItem
	{
		private object _value;
		private Type _type;

		internal OEParameter(object value, Type type)
		{
			this._value = value;
			this._type = type;
		}

		public object Value
		{
			get
			{
				return this._value;
			}
		}

		public Type Type
		{
			get
			{
				return this._type;
			}
		}
	}
}
