/*
 * A mapped member that reads and writes its value on an object and exposes its type, name, field
 * attribute and custom attributes.
 */
using System;

namespace Solvotor.Opf3.Mapping
{
	public interface IMemberInfo
	{
		FieldAttribute FieldAttribute { get; }
		object[] GetCustomAttributes(bool inherit);
		object GetValue(object obj);
		bool IsNullable { get; }
		bool IsUserDefinedType { get; }
		Type MemberType { get; }
		string Name { get; }
		void SetValue(object obj, object value);
	}
}
