/*
 * Wraps a provider transaction and the connection it runs on; SqlStorageBase gives that connection
 * to every command of the transaction. Commit and Rollback end the provider transaction, close the
 * connection and then call the base Transaction method.
 */
using System;
using System.Data;

namespace Solvotor.Opf3.Storages
{
	/// <summary>
	/// A transaction of an ADO.NET connection; the connection is closed when it ends.
	/// </summary>
	public class SqlTransactionBase : Transaction
	{
		private IDbTransaction _transaction;
		private IDbConnection _connection;

		public SqlTransactionBase(IDbTransaction transaction)
		{
			if (transaction == null)
				throw new ArgumentNullException("transaction");

			this._transaction = transaction;
			// The connection is read once here, because a provider transaction's Connection can be
			// null once it has ended.
			this._connection = transaction.Connection;
		}

		public IDbTransaction InnerTransaction
		{
			get
			{
				return this._transaction;
			}
		}

		internal IDbConnection Connection
		{
			get
			{
				return this._connection;
			}
		}

		public override void Commit()
		{
			// If the provider's Commit throws, the connection stays open and base.Commit is not
			// reached.
			this._transaction.Commit();
			this._connection.Close();
			base.Commit();
		}

		public override void Rollback()
		{
			this._transaction.Rollback();
			this._connection.Close();
			base.Rollback();
		}
	}
}
