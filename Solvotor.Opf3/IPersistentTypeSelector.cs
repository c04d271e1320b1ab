/*
 * Picks the persistent type to create from the current data record.
 */
using System;
using System.Data;

namespace Solvotor.Opf3
{
	public interface IPersistentTypeSelector
	{
		Type FetchPersistentType(IDataRecord dataRecord);
	}
}
