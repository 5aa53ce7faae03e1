/*
 * Provides two IDbTransaction implementations: TransactionWrapper forwards Commit, Rollback,
 * Connection and IsolationLevel to an inner transaction and runs a callback when disposed, while
 * NoOpTransaction does nothing, has no connection and reports an unspecified isolation level.
 */
using System;
using System.Data;

namespace ObnoTec.Data
{
    internal class TransactionWrapper : IDbTransaction
    {
        private IDbTransaction innerTransaction;
        private Action onDispose;
        private bool disposed;

        public TransactionWrapper(IDbTransaction innerTransaction, Action onDispose)
        {
            this.innerTransaction = innerTransaction;
            this.onDispose = onDispose;
        }

        public IDbConnection Connection => innerTransaction.Connection;

        public IsolationLevel IsolationLevel => innerTransaction.IsolationLevel;

        public void Commit()
        {
            innerTransaction.Commit();
        }

        public void Rollback()
        {
            innerTransaction.Rollback();
        }

        public void Dispose()
        {
            // The disposed flag turns repeated Dispose calls into no-ops, so the callback runs at
            // most once, always after the inner transaction has been disposed.
            if (!disposed)
            {
                innerTransaction?.Dispose();
                onDispose?.Invoke();
                disposed = true;
            }
        }
    }

    internal class NoOpTransaction : IDbTransaction
    {
        public IDbConnection Connection => null;
        public IsolationLevel IsolationLevel => IsolationLevel.Unspecified;
        public void Commit() { }
        public void Rollback() { }
        public void Dispose() { }
    }
}
