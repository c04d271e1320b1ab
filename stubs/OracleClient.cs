// Stand-in for the Oracle client (System.Data.OracleClient): hands on to SQLite. Not the real client.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Stubs.DataClients;

namespace System.Data.OracleClient
{
	/// <summary>A connection; the connection string is a SQLite one (e.g. "Data Source=/tmp/x.db").</summary>
	public sealed class OracleConnection : StandInConnection
	{
		public OracleConnection(string connectionString)
			: base(connectionString)
		{
		}

		public new OracleTransaction BeginTransaction(IsolationLevel isolationLevel)
		{
			return (OracleTransaction)BeginDbTransaction(isolationLevel);
		}

		private protected override StandInCommand NewCommand() => new OracleCommand();

		private protected override StandInTransaction NewTransaction(SqliteTransaction inner, IsolationLevel isolationLevel)
		{
			return new OracleTransaction(this, inner, isolationLevel);
		}

		internal override Exception MapError(SqliteException error, string sql)
		{
			int code;
			string text;
			switch (error.SqliteExtendedErrorCode)
			{
				case 275: // SQLITE_CONSTRAINT_CHECK
					code = 2290;
					text = "check constraint violated";
					break;
				case 787: // SQLITE_CONSTRAINT_FOREIGNKEY
					if (Regex.IsMatch(sql ?? "", @"^\s*DELETE\b", RegexOptions.IgnoreCase))
					{
						code = 2292;
						text = "integrity constraint violated - child record found";
					}
					else
					{
						code = 2291;
						text = "integrity constraint violated - parent key not found";
					}
					break;
				case 1555: // SQLITE_CONSTRAINT_PRIMARYKEY
				case 2067: // SQLITE_CONSTRAINT_UNIQUE
				case 2579: // SQLITE_CONSTRAINT_ROWID
					code = 1;
					text = "unique constraint violated";
					break;
				case 1299: // SQLITE_CONSTRAINT_NOTNULL
					code = 1400;
					text = "cannot insert NULL";
					break;
				// Any other SQLite error becomes ORA-00900 in this stub, or ORA-00942 when its
				// message mentions a missing table. Oracle reports its own specific error number
				// for each case.
				default:
					if (error.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase))
					{
						code = 942;
						text = "table or view does not exist";
					}
					else
					{
						code = 900;
						text = "invalid SQL statement";
					}
					break;
			}
			return new OracleException(code, text, error);
		}
	}

	/// <summary>A transaction, returned by <see cref="OracleConnection.BeginTransaction(IsolationLevel)"/>.</summary>
	public sealed class OracleTransaction : StandInTransaction
	{
		internal OracleTransaction(OracleConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
			: base(connection, inner, isolationLevel)
		{
		}

		public new OracleConnection Connection => (OracleConnection)DbConnection;
	}

	/// <summary>A parameter; names look like ":p0".</summary>
	public sealed class OracleParameter : StandInParameter
	{
		public OracleParameter()
			: base("", null)
		{
		}

		public OracleParameter(string name, object value)
			: base(name, value)
		{
		}
	}

	/// <summary>
	/// A command. Besides plain SQL with ":name" parameters it runs CREATE SEQUENCE, DROP SEQUENCE,
	/// name.NEXTVAL and a trailing RETURNING ... INTO ... (the values go into the named parameters).
	/// </summary>
	public sealed class OracleCommand : StandInCommand
	{
		/// <summary>The stand-in's own table that holds the sequences: name, last value given, increment.</summary>
		internal const string SequenceTable = "__sequences";

		private const string EnsureSequenceTable = "CREATE TABLE IF NOT EXISTS " + SequenceTable + " (name TEXT PRIMARY KEY COLLATE NOCASE, value INTEGER NOT NULL, increment INTEGER NOT NULL)";

		private static readonly Regex CreateSequence = new Regex(@"^\s*CREATE\s+SEQUENCE\s+([A-Za-z_][\w$#]*)(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex DropSequence = new Regex(@"^\s*DROP\s+SEQUENCE\s+([A-Za-z_][\w$#]*)[\s;]*$", RegexOptions.IgnoreCase);
		private static readonly Regex StartWith = new Regex(@"\bSTART\s+WITH\s+([-+]?\d+)", RegexOptions.IgnoreCase);
		private static readonly Regex IncrementBy = new Regex(@"\bINCREMENT\s+BY\s+([-+]?\d+)", RegexOptions.IgnoreCase);
		private static readonly Regex NextVal = new Regex(@"\b([A-Za-z_][\w$#]*)\s*\.\s*NEXTVAL\b", RegexOptions.IgnoreCase);
		private static readonly Regex ReturningInto = new Regex(@"\s+RETURNING\s+(.+?)\s+INTO\s+(.+?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		public OracleCommand()
		{
		}

		public new OracleConnection Connection
		{
			get { return (OracleConnection)DbConnection; }
			set { DbConnection = value; }
		}

		public new OracleTransaction Transaction
		{
			get { return (OracleTransaction)DbTransaction; }
			set { DbTransaction = value; }
		}

		private protected override StandInParameter NewParameter() => new OracleParameter();

		private protected override string RewriteSql(string sql, SqliteCommand target, List<string> outputs)
		{
			Match m = CreateSequence.Match(sql);
			if (m.Success)
			{
				string name = m.Groups[1].Value;
				long start = 1;
				long increment = 1;
				// Only START WITH and INCREMENT BY are read in this stub. Other sequence options
				// such as MAXVALUE, CYCLE or CACHE are accepted but ignored, whereas Oracle
				// applies them.
				Match option = StartWith.Match(m.Groups[2].Value);
				if (option.Success)
					start = long.Parse(option.Groups[1].Value, CultureInfo.InvariantCulture);
				option = IncrementBy.Match(m.Groups[2].Value);
				if (option.Success)
					increment = long.Parse(option.Groups[1].Value, CultureInfo.InvariantCulture);
				if (SequenceExists(target, name))
					throw new OracleException(955, "name is already used by an existing object", null);
				target.Parameters.AddWithValue("$name", name);
				target.Parameters.AddWithValue("$value", start - increment);
				target.Parameters.AddWithValue("$increment", increment);
				return "INSERT INTO " + SequenceTable + " (name, value, increment) VALUES ($name, $value, $increment)";
			}

			m = DropSequence.Match(sql);
			if (m.Success)
			{
				if (!SequenceExists(target, m.Groups[1].Value))
					throw new OracleException(2289, "sequence does not exist", null);
				target.Parameters.AddWithValue("$name", m.Groups[1].Value);
				return "DELETE FROM " + SequenceTable + " WHERE name = $name";
			}

			// Within one statement every NEXTVAL of the same sequence gives the same value, as in Oracle.
			var parameterNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			sql = NextVal.Replace(sql, match =>
			{
				string name = match.Groups[1].Value;
				string parameterName;
				if (!parameterNames.TryGetValue(name, out parameterName))
				{
					RunHelper(target, EnsureSequenceTable);
					object next = RunHelper(target, "UPDATE " + SequenceTable + " SET value = value + increment WHERE name = $name RETURNING value", name);
					if (next == null)
						throw new OracleException(2289, "sequence does not exist", null);
					parameterName = "$nextval" + parameterNames.Count;
					target.Parameters.AddWithValue(parameterName, next);
					parameterNames[name] = parameterName;
				}
				return parameterName;
			});

			m = ReturningInto.Match(sql);
			if (m.Success)
			{
				string[] columns = m.Groups[1].Value.Split(',');
				string[] names = m.Groups[2].Value.Split(',');
				if (columns.Length != names.Length)
					throw new OracleException(900, "RETURNING and INTO lists differ in length", null);
				foreach (string name in names)
					outputs.Add(name.Trim());
				sql = sql.Substring(0, m.Index) + " RETURNING " + m.Groups[1].Value;
			}
			return sql;
		}

		private static bool SequenceExists(SqliteCommand target, string name)
		{
			RunHelper(target, EnsureSequenceTable);
			return RunHelper(target, "SELECT 1 FROM " + SequenceTable + " WHERE name = $name", name) != null;
		}
	}

	/// <summary>
	/// An Oracle error. <see cref="DbException.ErrorCode"/> is the Oracle error number (1 for
	/// ORA-00001, 2291 for ORA-02291, ...); the message starts with "ORA-nnnnn: ".
	/// </summary>
	public sealed class OracleException : DbException
	{
		internal OracleException(int code, string text, SqliteException inner)
			: base(Format(code, text, inner), code)
		{
		}

		private static string Format(int code, string text, SqliteException inner)
		{
			string message = "ORA-" + code.ToString("D5", CultureInfo.InvariantCulture) + ": " + text;
			return inner == null ? message : message + " (SQLite: " + inner.Message + ")";
		}
	}
}
