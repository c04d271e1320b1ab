/*
 * Storage that converts values to and from its own data types.
 */
using System;

namespace Solvotor.Opf3.Storages
{
	public interface ICustomDataTypesStorage : IStorage
	{
		object ChangeFromDataType(object value, Type targetType);
		object ChangeToDataType(object value);
	}
}
