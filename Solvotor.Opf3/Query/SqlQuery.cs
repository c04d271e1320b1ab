/*
 * Holds SQL text with {0}, {1}, … placeholders and the values that go with them. ToCompiledQuery
 * asks the storage's builder collection for the builder that accepts this query.
 * SqlQueryCommandBuilder is one such builder, and it turns each placeholder into a provider
 * parameter name.
 */
using System;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3.Query
{
	/// <summary>
	/// A SQL text run as it is written; {0}, {1}, … stand for the parameters, which are passed to
	/// the storage as parameters.
	/// </summary>
	[Serializable]
	public sealed class SqlQuery : IQuery
	{
		private string _text;
		private object[] _parameters;
		/// <summary>
		/// Seconds, copied to IDbCommand.CommandTimeout by the builders; the setter lets 0 through
		/// and rejects only negatives.
		/// </summary>
		private int _timeout = 30;

		public SqlQuery(string text, params object[] parameters)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			this._text = text;
			// An explicit null, as in new SqlQuery(text, null), becomes an empty array, so
			// builders can read Parameters.Length without a null check.
			this._parameters = parameters ?? new object[0];
		}

		public string Text
		{
			get
			{
				return this._text;
			}
		}

		public object[] Parameters
		{
			get
			{
				return this._parameters;
			}
		}

		public CompiledQuery ToCompiledQuery(IStorage storage)
		{
			if (storage == null)
				throw new ArgumentNullException("storage");

			return storage.StorageCommandBuilders.GetStorageCommandBuilder(this).ToCompiledQuery(storage, this);
		}

		public int Timeout
		{
			get
			{
				return this._timeout;
			}
			set
			{
				if (value < 0)
					throw new ArgumentException("Value is lower then zero.");

				this._timeout = value;
			}
		}

		public QueryTypes QueryType
		{
			get
			{
				return QueryTypes.Unknown;
			}
		}
	}
}
