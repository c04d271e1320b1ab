/*
 * Comparison operators for query conditions, including Like.
 */
namespace Solvotor.Opf3.Query
{
	public enum Comparisons
	{
		Lower,
		LowerEquals,
		Equals,
		NotEquals,
		HigherEquals,
		Higher,
		Like
	}
}
