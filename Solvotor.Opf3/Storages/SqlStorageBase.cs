/*
 * Base of the ADO.NET storages: it runs compiled queries and keeps at most one transaction. Each
 * query is compiled through ToCompiledQuery. PrepareCommand then gives the command either the
 * active transaction's connection or a fresh open one. Outside a transaction that connection is
 * closed after the command. Inside one it stays open until the SqlTransactionBase commits or rolls
 * back. The handlers attached in StartTransaction then clear _transaction, which is all that
 * IsTransactionActive reads.
 */
using System;
using System.Data;
using Solvotor.Opf3.Query;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A storage on an ADO.NET provider; subclasses create the provider's connections, commands and
	/// parameters and quote its names.
	/// </summary>
	public abstract class SqlStorageBase : ITransactionStorage
	{
		private string _connectionString;
		private StorageCommandBuilderCollection _storageCommandBuilders;
		/// <summary>
		/// The active transaction, or null. StartTransaction sets it and only EndTransaction clears
		/// it.
		/// </summary>
		private SqlTransactionBase _transaction;

		public event EventHandler<EventArgs> TransactionStart;
		public event EventHandler<EventArgs> TransactionCommit;
		public event EventHandler<EventArgs> TransactionRollback;

		protected SqlStorageBase(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException("connectionString");

			this._connectionString = connectionString;
			this._storageCommandBuilders = new StorageCommandBuilderCollection(this);
		}

		public string ConnectionString
		{
			get
			{
				return this._connectionString;
			}
		}

		public StorageCommandBuilderCollection StorageCommandBuilders
		{
			get
			{
				return this._storageCommandBuilders;
			}
		}

		/// <summary>
		/// Creates an open connection.
		/// </summary>
		public abstract IDbConnection CreateConnection();

		public abstract IDbCommand CreateCommand();

		/// <summary>
		/// Creates a parameter; name comes back as it is written in the SQL text.
		/// </summary>
		public abstract IDataParameter CreateParameter(int index, ref string name, object value, Type type);

		public abstract string GetValidFieldName(string name);

		public abstract string GetValidEntityName(string name);

		/// <summary>
		/// Gives the query's command a connection: the active transaction's, or a new open one.
		/// </summary>
		protected IDbCommand PrepareCommand(CompiledQuery query)
		{
			IDbCommand command = query.Command;
			if (this._transaction != null)
			{
				command.Connection = this._transaction.Connection;
				command.Transaction = this._transaction.InnerTransaction;
			}
			else
				command.Connection = this.CreateConnection();

			return command;
		}

		public virtual object ExecuteCommand(IQuery query)
		{
			if (query == null)
				throw new ArgumentNullException("query");

			CompiledQuery compiledQuery = query.ToCompiledQuery(this);
			using (IDbCommand command = this.PrepareCommand(compiledQuery))
			{
				try
				{
					// AutoNumberItems is set only for inserts with auto-number members.
					// ExecuteScalar returns the first column of the first row, so only one
					// generated value comes back this way.
					if (compiledQuery.AutoNumberItems != null)
						return command.ExecuteScalar();
					command.ExecuteNonQuery();
				}
				finally
				{
					// A transaction's connection is shared by its later commands, so only a
					// per-command connection is closed here.
					if (!this.IsTransactionActive)
						command.Connection.Close();
				}
			}
			return null;
		}

		public virtual ObjectReader<T> ExecuteReader<T>(ObjectContext context, IQuery query)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			if (query == null)
				throw new ArgumentNullException("query");

			IDbCommand command = this.PrepareCommand(query.ToCompiledQuery(this));
			try
			{
				// Outside a transaction, CloseConnection ties the connection's life to the reader,
				// so closing the ObjectReader closes it. On failure the catch closes it instead,
				// because no reader exists to do so.
				return new ObjectReader<T>(context, command.ExecuteReader(this.IsTransactionActive ? CommandBehavior.Default : CommandBehavior.CloseConnection));
			}
			catch
			{
				if (!this.IsTransactionActive)
					command.Connection.Close();
				throw;
			}
		}

		/// <summary>
		/// DBNull becomes null, or the default of a value type.
		/// </summary>
		public virtual object ResolveStorageNullValue(object value, Type type)
		{
			// DBNull or null for int gives 0, while int? or string give null.
			if (value != null && value != DBNull.Value)
				return value;

			if (type != null && type.IsValueType && Nullable.GetUnderlyingType(type) == null)
				return Activator.CreateInstance(type);

			return null;
		}

		#region Transactions

		public Transaction StartTransaction()
		{
			return this.StartTransaction(IsolationLevel.ReadCommitted);
		}

		public Transaction StartTransaction(IsolationLevel level)
		{
			// Only one transaction at a time; a nested start throws rather than replacing the
			// active one.
			if (this._transaction != null)
				throw new InvalidOperationException("A transaction is active already.");

			IDbConnection connection = this.CreateConnection();
			SqlTransactionBase transaction = this.CreateTransaction(connection.BeginTransaction(level));
			// EndTransaction clears _transaction before raising the storage's event, so handlers
			// already see no active transaction and may start a new one.
			transaction.Committed += (sender, e) => this.EndTransaction(this.TransactionCommit);
			transaction.RolledBack += (sender, e) => this.EndTransaction(this.TransactionRollback);
			this._transaction = transaction;

			if (this.TransactionStart != null)
				this.TransactionStart(this, EventArgs.Empty);

			return transaction;
		}

		/// <summary>
		/// Wraps the provider's transaction; storages with their own kind of transaction override it.
		/// </summary>
		protected virtual SqlTransactionBase CreateTransaction(IDbTransaction transaction)
		{
			return new SqlTransactionBase(transaction);
		}

		private void EndTransaction(EventHandler<EventArgs> handler)
		{
			this._transaction = null;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public void Commit()
		{
			// Whether Commit is called here or on the returned transaction, only the Committed
			// handler clears _transaction.
			if (this._transaction == null)
				throw new InvalidOperationException("No transaction is active.");

			this._transaction.Commit();
		}

		public void Rollback()
		{
			if (this._transaction == null)
				throw new InvalidOperationException("No transaction is active.");

			this._transaction.Rollback();
		}

		public Transaction ActiveTransaction
		{
			get
			{
				return this._transaction;
			}
		}

		public bool IsTransactionActive
		{
			get
			{
				return this._transaction != null;
			}
		}

		#endregion
	}
}
