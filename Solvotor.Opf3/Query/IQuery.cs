/*
 * A query compiles itself for a given storage and carries a timeout and a query type.
 */
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3.Query
{
	public interface IQuery
	{
		CompiledQuery ToCompiledQuery(IStorage storage);
		int Timeout { get; set; }
		QueryTypes QueryType { get; }
	}
}
