/*
 * Delegate shapes for getting and setting a member value on an object.
 */
namespace Solvotor.Opf3.Mapping
{
	internal delegate object PropertyGetDelegate(object obj);

	internal delegate void PropertySetDelegate(object obj, object value);
}
