using System;
using System.Collections.Generic;
using System.Data;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages.Oracle
{
	/// <summary>
	/// The SQL builder where Oracle differs: an auto-number member takes the next value of the
	/// entity's sequence (OracleStorage.SequenceFormat) and comes back through an output parameter.
	/// </summary>
	public class OracleCommandBuilder : SqlStorageCommandBuilder
	{
		public override bool IsSupported(IStorage storage, IQuery query)
		{
			return storage is OracleStorage && base.IsSupported(storage, query);
		}

		protected override string GetAutoNumberValue(SqlStorageBase storage, TypeMapping mapping, IMemberInfo member)
		{
			return String.Format(((OracleStorage)storage).SequenceFormat, mapping.PersistentAttribute.Entity) + ".NEXTVAL";
		}

		protected override string GetAutoNumberReturning(SqlStorageBase storage, IList<IMemberInfo> autoNumbers, IDbCommand command)
		{
			string name = "p" + command.Parameters.Count;
			IDataParameter parameter = storage.CreateParameter(command.Parameters.Count, ref name, null, autoNumbers[0].MemberType);
			parameter.Direction = ParameterDirection.Output;
			command.Parameters.Add(parameter);

			return String.Format(" RETURNING {0} INTO {1}", storage.GetValidFieldName(autoNumbers[0].FieldAttribute.FieldName), name);
		}
	}
}
