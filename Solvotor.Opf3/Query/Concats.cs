/*
 * Logical connectors, And or Or, that join query conditions.
 */
namespace Solvotor.Opf3.Query
{
	public enum Concats
	{
		And,
		Or
	}
}
