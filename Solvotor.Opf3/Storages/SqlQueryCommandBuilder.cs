/*
 * Compiles a SqlQuery for a SqlStorageBase. Each value becomes a provider parameter, first named
 * "p" plus its index. The storage may rewrite that name to the form it uses in SQL. Every {n} in
 * the text is then replaced by the name of the n-th parameter.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// Compiles SqlQuery: the text stays as written, each {n} becomes the name of the storage's
	/// parameter for the n-th value.
	/// </summary>
	public sealed class SqlQueryCommandBuilder : IStorageCommandBuilder
	{
		public bool IsSupported(IStorage storage, IQuery query)
		{
			return storage is SqlStorageBase && query is SqlQuery;
		}

		public CompiledQuery ToCompiledQuery(IStorage storage, IQuery query)
		{
			if (storage == null)
				throw new ArgumentNullException("storage");
			if (query == null)
				throw new ArgumentNullException("query");

			SqlStorageBase sqlStorage = (SqlStorageBase)storage;
			SqlQuery sqlQuery = (SqlQuery)query;
			IDbCommand command = sqlStorage.CreateCommand();
			string[] names = new string[sqlQuery.Parameters.Length];
			for (int i = 0; i < names.Length; i++)
			{
				object value = sqlQuery.Parameters[i];
				names[i] = "p" + i;
				// A null value has no runtime type, so it is declared as object.
				command.Parameters.Add(sqlStorage.CreateParameter(i, ref names[i], value, value == null ? typeof(object) : value.GetType()));
			}

			// For "A = {0} OR B = {0}" with one value, both placeholders become names[0]. An index
			// at or above the value count throws IndexOutOfRangeException, and other braces stay
			// as written.
			command.CommandText = Regex.Replace(sqlQuery.Text, @"\{(\d+)\}", m => names[int.Parse(m.Groups[1].Value)]);
			command.CommandTimeout = query.Timeout;
			return new CompiledQuery(command, query.QueryType);
		}
	}
}
