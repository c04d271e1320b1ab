/*
 * Contract for custom loading from a query, optionally with an amount, and for persisting to a
 * given depth.
 */
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3
{
	public interface ICustomPersister
	{
		void Load(ObjectContext context, IQuery query);

		void Load(ObjectContext context, IQuery query, int amount);

		void Persist(ObjectContext context, PersistDepths persistDepth, PersistingTrace persistingTrace);
	}
}
