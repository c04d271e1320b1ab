// Stand-in for the SQL Server client (System.Data.SqlClient): hands on to SQLite. Not the real client.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Stubs.DataClients;

namespace System.Data.SqlClient
{
	/// <summary>A connection; the connection string is a SQLite one (e.g. "Data Source=/tmp/x.db").</summary>
	public sealed class SqlConnection : StandInConnection
	{
		public SqlConnection(string connectionString)
			: base(connectionString)
		{
		}

		public new SqlTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			return (SqlTransaction)BeginDbTransaction(isolationLevel);
		}

		private protected override StandInCommand NewCommand() => new SqlCommand();

		private protected override StandInTransaction NewTransaction(SqliteTransaction inner, IsolationLevel isolationLevel)
		{
			return new SqlTransaction(this, inner, isolationLevel);
		}

		internal override Exception MapError(SqliteException error, string sql)
		{
			return new SqlException(error.Message, error);
		}
	}

	/// <summary>
	/// A transaction. <c>Save(name)</c> runs <c>SAVEPOINT "name"</c>, <c>Rollback(name)</c> runs
	/// <c>ROLLBACK TO SAVEPOINT "name"</c> and leaves the transaction open.
	/// </summary>
	public sealed class SqlTransaction : StandInTransaction
	{
		internal SqlTransaction(SqlConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
			: base(connection, inner, isolationLevel)
		{
		}

		public new SqlConnection Connection => (SqlConnection)DbConnection;
	}

	/// <summary>A parameter; names look like "@p0".</summary>
	public sealed class SqlParameter : StandInParameter
	{
		public SqlParameter()
			: base("", null)
		{
		}

		public SqlParameter(string parameterName, object value)
			: base(parameterName, value)
		{
		}
	}

	/// <summary>
	/// A command. "SELECT [DISTINCT] TOP n ..." is run as "SELECT [DISTINCT] ... LIMIT n", and
	/// SCOPE_IDENTITY() as SQLite's last_insert_rowid().
	/// </summary>
	public sealed class SqlCommand : StandInCommand
	{
		private static readonly Regex SelectTop = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s*(?:\(\s*(\d+|@\w+)\s*\)|(\d+|@\w+))\s+", RegexOptions.IgnoreCase);
		private static readonly Regex TrailingSemicolons = new Regex(@"[\s;]*$");
		private static readonly Regex ScopeIdentity = new Regex(@"\bSCOPE_IDENTITY\s*\(\s*\)", RegexOptions.IgnoreCase);

		public SqlCommand()
		{
		}

		public new SqlConnection Connection
		{
			get { return (SqlConnection)DbConnection; }
			set { DbConnection = value; }
		}

		public new SqlTransaction Transaction
		{
			get { return (SqlTransaction)DbTransaction; }
			set { DbTransaction = value; }
		}

		private protected override StandInParameter NewParameter() => new SqlParameter();

		private protected override string RewriteSql(string sql, SqliteCommand target, List<string> outputs)
		{
			sql = ScopeIdentity.Replace(sql, "last_insert_rowid()");
			Match m = SelectTop.Match(sql);
			if (!m.Success)
				return sql;
			string count = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
			string rest = TrailingSemicolons.Replace(sql.Substring(m.Length), "");
			return m.Groups[1].Value + rest + " LIMIT " + count;
		}
	}

	/// <summary>A SQL Server error; the message is SQLite's.</summary>
	public sealed class SqlException : DbException
	{
		internal SqlException(string message, Exception inner)
			: base(message, inner)
		{
		}
	}
}
