// Shared base of the Oracle and SQL Server stand-ins: a transaction that hands on to SQLite. Not a real client.
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Stubs.DataClients
{
	/// <summary>
	/// A transaction over <see cref="SqliteTransaction"/> (always BEGIN IMMEDIATE, whatever the
	/// isolation level asked for). After Commit or Rollback the connection stays open.
	/// </summary>
	public abstract class StandInTransaction : DbTransaction
	{
		private readonly StandInConnection _connection;
		private readonly IsolationLevel _isolationLevel;

		private protected StandInTransaction(StandInConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
		{
			_connection = connection;
			_isolationLevel = isolationLevel;
			Inner = inner;
		}

		internal SqliteTransaction Inner { get; }

		/// <summary>The connection the transaction was begun on; it is kept after Commit or Rollback.</summary>
		protected override DbConnection DbConnection => _connection;

		/// <summary>The level asked for (SQLite itself is always serializable).</summary>
		public override IsolationLevel IsolationLevel => _isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.Serializable : _isolationLevel;

		public override bool SupportsSavepoints => true;

		public override void Commit()
		{
			try
			{
				Inner.Commit();
			}
			catch (SqliteException e)
			{
				throw _connection.MapError(e, "COMMIT");
			}
			finally
			{
				Finish();
			}
		}

		public override void Rollback()
		{
			try
			{
				Inner.Rollback();
			}
			finally
			{
				Finish();
			}
		}

		/// <summary>Runs <c>SAVEPOINT "name"</c>.</summary>
		public override void Save(string savepointName)
		{
			Run("SAVEPOINT " + Quote(savepointName));
		}

		/// <summary>Runs <c>ROLLBACK TO SAVEPOINT "name"</c>; the transaction stays open.</summary>
		public override void Rollback(string savepointName)
		{
			Run("ROLLBACK TO SAVEPOINT " + Quote(savepointName));
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Inner.Dispose();
				Finish();
			}
			base.Dispose(disposing);
		}

		private void Run(string sql)
		{
			using (var cmd = _connection.Inner.CreateCommand())
			{
				cmd.Transaction = Inner;
				cmd.CommandText = sql;
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (SqliteException e)
				{
					throw _connection.MapError(e, sql);
				}
			}
		}

		private void Finish()
		{
			_connection.Forget(this);
		}

		private static string Quote(string name)
		{
			return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
		}
	}
}
