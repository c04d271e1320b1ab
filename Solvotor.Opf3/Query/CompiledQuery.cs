using System;
using System.Collections.Generic;
using System.Data;
using Solvotor.Opf3.Mapping;
using Solvotor.Opf3.Storages;

namespace Solvotor.Opf3.Query
{
	/// <summary>
	/// A query compiled into a storage's command, ready to run.
	/// </summary>
	public sealed class CompiledQuery : IQuery
	{
		private IDbCommand _command;
		private QueryTypes _queryType;
		private IList<IMemberInfo> _autoNumberItems;

		public CompiledQuery(IDbCommand command, QueryTypes queryType)
		{
			if (command == null)
				throw new ArgumentNullException("command");

			this._command = command;
			this._queryType = queryType;
		}

		public IDbCommand Command
		{
			get
			{
				return this._command;
			}
		}

		/// <summary>
		/// The members whose values the storage sets on insert; null when there are none.
		/// </summary>
		public IList<IMemberInfo> AutoNumberItems
		{
			get
			{
				return this._autoNumberItems;
			}
			set
			{
				this._autoNumberItems = value;
			}
		}

		public CompiledQuery ToCompiledQuery(IStorage storage)
		{
			return this;
		}

		public int Timeout
		{
			get
			{
				return this._command.CommandTimeout;
			}
			set
			{
				this._command.CommandTimeout = value;
			}
		}

		public QueryTypes QueryType
		{
			get
			{
				return this._queryType;
			}
		}
	}
}
