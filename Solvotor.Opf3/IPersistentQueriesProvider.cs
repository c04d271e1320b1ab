/*
 * Supplies the insert, update and delete queries for a persistent object against a storage, and
 * reports the type it serves.
 */
using System;

using Solvotor.Opf3.Query;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3
{
	public interface IPersistentQueriesProvider
	{
		IQuery GetInsertQuery(IStorage storage, object persistent);
		IQuery GetUpdateQuery(IStorage storage, object persistent);
		IQuery GetDeleteQuery(IStorage storage, object persistent);
		Type PersistentType { get; }
	}
}
