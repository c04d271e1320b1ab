/*
 * Storage contract that executes commands and readers for queries, resolves storage null values
 * for a type, and exposes its command builders.
 */
using System;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	public interface IStorage
	{
		object ExecuteCommand(IQuery query);
		ObjectReader<T> ExecuteReader<T>(ObjectContext context, IQuery query);
		object ResolveStorageNullValue(object value, Type type);
		StorageCommandBuilderCollection StorageCommandBuilders { get; }
	}
}
