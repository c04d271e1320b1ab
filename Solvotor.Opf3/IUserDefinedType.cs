/*
 * Cloneable type that converts itself to and from a simple data value.
 */
using System;

namespace Solvotor.Opf3
{
	public interface IUserDefinedType : ICloneable
	{
		void FromSimpleDataType(object value);
		object ToSimpleDataType();		
		Type SupportedType { get; }
	}
}
