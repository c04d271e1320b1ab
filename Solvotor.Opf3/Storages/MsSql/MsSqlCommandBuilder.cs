using System.Collections.Generic;
using System.Data;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages.MsSql
{
	/// <summary>
	/// The SQL builder where SQL Server differs: an insert with an auto-number member selects
	/// SCOPE_IDENTITY() after it, so the new row's identity comes back as the command's scalar.
	/// </summary>
	public class MsSqlCommandBuilder : SqlStorageCommandBuilder
	{
		public override bool IsSupported(IStorage storage, IQuery query)
		{
			return storage is MsSqlStorage && base.IsSupported(storage, query);
		}

		protected override string GetAutoNumberReturning(SqlStorageBase storage, IList<IMemberInfo> autoNumbers, IDbCommand command)
		{
			return "; SELECT SCOPE_IDENTITY()";
		}
	}
}
