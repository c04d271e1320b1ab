// Shared base of the Oracle and SQL Server stand-ins: a command that hands on to SQLite. Not a real client.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Stubs.DataClients
{
	/// <summary>
	/// A command run on SQLite. Each client rewrites its own SQL dialect in <see cref="RewriteSql"/>;
	/// SQLite errors are turned into the client's exception by its connection.
	/// </summary>
	public abstract class StandInCommand : DbCommand
	{
		private readonly StandInParameterCollection _parameters = new StandInParameterCollection();
		private StandInConnection _connection;
		private StandInTransaction _transaction;

		private protected StandInCommand()
		{
		}

		public override string CommandText { get; set; } = "";

		public override int CommandTimeout { get; set; } = 30;

		/// <summary>Only <see cref="CommandType.Text"/> can be run.</summary>
		public override CommandType CommandType { get; set; } = CommandType.Text;

		public override bool DesignTimeVisible { get; set; }

		public override UpdateRowSource UpdatedRowSource { get; set; }

		protected override DbConnection DbConnection
		{
			get { return _connection; }
			set { _connection = (StandInConnection)value; }
		}

		/// <summary>When null, the connection's open transaction (if any) is used.</summary>
		protected override DbTransaction DbTransaction
		{
			get { return _transaction; }
			set { _transaction = (StandInTransaction)value; }
		}

		protected override DbParameterCollection DbParameterCollection => _parameters;

		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		public override int ExecuteNonQuery()
		{
			var outputs = new List<string>();
			using (var cmd = BuildSqlite(outputs))
			{
				try
				{
					if (outputs.Count == 0)
						return cmd.ExecuteNonQuery();
					return RunWithOutputs(cmd, outputs);
				}
				catch (SqliteException e)
				{
					throw _connection.MapError(e, CommandText);
				}
			}
		}

		/// <summary>The first column of the first row; null for a statement whose values go to output parameters.</summary>
		public override object ExecuteScalar()
		{
			var outputs = new List<string>();
			using (var cmd = BuildSqlite(outputs))
			{
				try
				{
					if (outputs.Count == 0)
						return cmd.ExecuteScalar();
					RunWithOutputs(cmd, outputs);
					return null;
				}
				catch (SqliteException e)
				{
					throw _connection.MapError(e, CommandText);
				}
			}
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			var outputs = new List<string>();
			// Not disposed here: the reader still needs it. The reader frees its statements when closed.
			var cmd = BuildSqlite(outputs);
			try
			{
				if (outputs.Count == 0)
					return cmd.ExecuteReader(behavior);

				// The returned values go to the output parameters; the reader itself is empty.
				RunWithOutputs(cmd, outputs);
				cmd.Dispose();
				if ((behavior & CommandBehavior.CloseConnection) != 0)
					_connection.Close();
				return new DataTableReader(new DataTable());
			}
			catch (SqliteException e)
			{
				cmd.Dispose();
				throw _connection.MapError(e, CommandText);
			}
		}

		protected override DbParameter CreateDbParameter() => NewParameter();

		private protected abstract StandInParameter NewParameter();

		/// <summary>
		/// Rewrites the statement into SQL that SQLite runs. May run helper statements through
		/// <see cref="RunHelper"/> (on the same connection and transaction) and may name, in column
		/// order, the parameters that receive the first row the rewritten statement returns.
		/// </summary>
		/// <param name="sql">The statement as written by the caller.</param>
		/// <param name="target">The SQLite command that will run it (connection and transaction are set).</param>
		/// <param name="outputs">Filled with the names of the parameters that receive returned values.</param>
		private protected virtual string RewriteSql(string sql, SqliteCommand target, List<string> outputs)
		{
			return sql;
		}

		/// <summary>
		/// Runs a helper statement on the connection and transaction of <paramref name="target"/>;
		/// <paramref name="name"/> is bound as $name.
		/// </summary>
		private protected static object RunHelper(SqliteCommand target, string sql, string name = null)
		{
			using (var cmd = target.Connection.CreateCommand())
			{
				cmd.Transaction = target.Transaction;
				cmd.CommandTimeout = target.CommandTimeout;
				cmd.CommandText = sql;
				if (name != null)
					cmd.Parameters.AddWithValue("$name", name);
				return cmd.ExecuteScalar();
			}
		}

		private SqliteCommand BuildSqlite(List<string> outputs)
		{
			if (_connection == null)
				throw new InvalidOperationException("The command has no connection.");
			if (_connection.State != ConnectionState.Open)
				throw new InvalidOperationException("The connection is not open.");
			if (CommandType != CommandType.Text)
				throw new NotSupportedException("Only CommandType.Text is supported by this stand-in.");

			var transaction = _transaction ?? _connection.CurrentTransaction;
			var cmd = _connection.Inner.CreateCommand();
			try
			{
				cmd.Transaction = transaction?.Inner;
				cmd.CommandTimeout = CommandTimeout;
				cmd.CommandText = RewriteSql(CommandText ?? "", cmd, outputs);
				foreach (StandInParameter p in _parameters)
				{
					if (p.IsInput)
						cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
				}
				foreach (string name in outputs)
				{
					if (_parameters.IndexOf(name) < 0)
						throw new InvalidOperationException("No parameter named '" + name + "' to receive a returned value.");
				}
				return cmd;
			}
			catch (SqliteException e)
			{
				cmd.Dispose();
				throw _connection.MapError(e, CommandText);
			}
			catch
			{
				cmd.Dispose();
				throw;
			}
		}

		/// <summary>Runs the statement, puts the first returned row into the named parameters, returns the rows changed.</summary>
		private int RunWithOutputs(SqliteCommand cmd, List<string> outputs)
		{
			using (var reader = cmd.ExecuteReader())
			{
				bool hasRow = reader.Read();
				for (int i = 0; i < outputs.Count; i++)
				{
					var p = (StandInParameter)_parameters[outputs[i]];
					p.Value = hasRow && i < reader.FieldCount ? reader.GetValue(i) : DBNull.Value;
				}
				while (reader.Read())
				{
				}
				reader.Close();
				return reader.RecordsAffected;
			}
		}
	}
}
