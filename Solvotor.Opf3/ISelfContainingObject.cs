/*
 * Lets an object hold its own ObjectInfo, both readable and writable.
 */
namespace Solvotor.Opf3
{
	public interface ISelfContainingObject
	{
		ObjectInfo ObjectInfo { get; set; }
	}
}
