// Shared base of the Oracle and SQL Server stand-ins: a connection that hands on to SQLite. Not a real client.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Stubs.DataClients
{
	/// <summary>
	/// A connection over <see cref="SqliteConnection"/>. The connection string is a SQLite one and is
	/// passed on unchanged. Only the stand-ins in this assembly derive from it (C# requires a public
	/// base class for public classes, so the constructor is what keeps it closed).
	/// </summary>
	public abstract class StandInConnection : DbConnection
	{
		private StandInTransaction _transaction;

		private protected StandInConnection(string connectionString)
		{
			Inner = new SqliteConnection(connectionString ?? "");
		}

		internal SqliteConnection Inner { get; }

		/// <summary>The transaction begun on this connection and not yet finished, or null.</summary>
		internal StandInTransaction CurrentTransaction => _transaction != null && _transaction.Inner.Connection != null ? _transaction : null;

		internal void Forget(StandInTransaction transaction)
		{
			if (_transaction == transaction)
				_transaction = null;
		}

		public override string ConnectionString
		{
			get { return Inner.ConnectionString; }
			set { Inner.ConnectionString = value ?? ""; }
		}

		public override string Database => Inner.Database;

		public override string DataSource => Inner.DataSource;

		public override string ServerVersion => Inner.ServerVersion;

		public override ConnectionState State => Inner.State;

		public override void ChangeDatabase(string databaseName)
		{
			Inner.ChangeDatabase(databaseName);
		}

		/// <summary>Opens the SQLite connection and turns foreign keys on.</summary>
		public override void Open()
		{
			Inner.Open();
			using (var cmd = Inner.CreateCommand())
			{
				cmd.CommandText = "PRAGMA foreign_keys = ON";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>Closes the connection; an unfinished transaction is rolled back by SQLite.</summary>
		public override void Close()
		{
			_transaction = null;
			Inner.Close();
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			var transaction = NewTransaction(Inner.BeginTransaction(false), isolationLevel);
			_transaction = transaction;
			return transaction;
		}

		protected override DbCommand CreateDbCommand()
		{
			var cmd = NewCommand();
			cmd.Connection = this;
			return cmd;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_transaction = null;
				Inner.Dispose();
			}
			base.Dispose(disposing);
		}

		private protected abstract StandInCommand NewCommand();

		private protected abstract StandInTransaction NewTransaction(SqliteTransaction inner, IsolationLevel isolationLevel);

		/// <summary>Turns a SQLite error into the client's own exception.</summary>
		/// <param name="error">The SQLite error.</param>
		/// <param name="sql">The statement as the caller wrote it (before any rewriting).</param>
		internal abstract Exception MapError(SqliteException error, string sql);
	}
}
