/*
 * Reports whether it supports a query on a storage and compiles that query.
 */
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	public interface IStorageCommandBuilder
	{
		CompiledQuery ToCompiledQuery(IStorage storage, IQuery query);
		bool IsSupported(IStorage storage, IQuery query);
	}
}
