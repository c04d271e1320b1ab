/*
 * String indexer for reading and writing property values by name.
 */
namespace Solvotor.Opf3
{
	public interface IPopulateHelper
	{
		object this[string propertyName] { get; set; }
	}
}
