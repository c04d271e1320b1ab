/*
 * Ascending or descending direction for query sorting.
 */
namespace Solvotor.Opf3.Query
{
	public enum SortDirections
	{
		Ascending,
		Descending
	}
}
