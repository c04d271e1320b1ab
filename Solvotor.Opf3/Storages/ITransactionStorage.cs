/*
 * Storage that adds transactions: start one, optionally with an isolation level, then commit or
 * roll back; events mark each step, and properties expose the active transaction.
 */
using System;
using System.Data;

namespace Solvotor.Opf3.Storages
{
	public interface ITransactionStorage : IStorage
	{
		Transaction StartTransaction(IsolationLevel level);
		Transaction StartTransaction();
		void Commit();
		void Rollback();
		Transaction ActiveTransaction { get; }
		bool IsTransactionActive { get; }
		event EventHandler<EventArgs> TransactionStart;
		event EventHandler<EventArgs> TransactionCommit;
		event EventHandler<EventArgs> TransactionRollback;
	}
}
