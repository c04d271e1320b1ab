/*
 * Adds a check of whether a named property is handled by the helper.
 */
namespace Solvotor.Opf3
{
	public interface IPopulateHelperExtended : IPopulateHelper
	{
		bool PropertyIsHandled(string propertyName);
	}
}
