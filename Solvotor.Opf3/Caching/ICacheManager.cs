/*
 * Cache contract that supplies object readers for queries and takes in persistent objects.
 */
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Caching
{
	public interface ICacheManager
	{
		ObjectReader<T> GetObjectReader<T>(ObjectContext context, IQuery query);
		bool AddPersistentObject(object obj);
	}
}
