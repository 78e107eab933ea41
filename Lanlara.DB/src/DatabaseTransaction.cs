/*
 * Wraps a transaction id on an ODBC or proxy connection and lets nested work share an outer
 * transaction. When given a non-empty parent id, Begin, Commit and Rollback do nothing and the
 * implicit Guid conversion yields the parent. As a result, only the outermost object starts and
 * ends the real transaction.
 */
using System;

namespace Lanlara.DB
{
    public class DatabaseTransaction
    {
        private readonly Guid parentTransaction;
        private Guid transaction;

        private readonly DatabaseConnectionProxyWrapper connectionProxy;
        private readonly DatabaseConnectionODBC connectionOdbc;

        public DatabaseTransaction(DatabaseConnectionODBC connection, DatabaseConnectionProxyWrapper proxy, Guid parentTrans)
        {
            connectionOdbc = connection;
            connectionProxy = proxy;
            parentTransaction = parentTrans;
        }

        public void BeginTransaction()
        {
            // If both connections are given, ODBC is used. If neither is given, transaction stays
            // Guid.Empty.
            if (parentTransaction == Guid.Empty)
            {
                if (connectionOdbc != null)
                {
                    transaction = connectionOdbc.BeginTransaction();
                }
                else if (connectionProxy != null)
                {
                    transaction = connectionProxy.BeginTransaction();
                }                
            }
        }

        public void CommitTransaction()
        {
            // Guid.Empty means that no transaction was started or that it has already ended. So a
            // Commit before Begin, or a second Commit or Rollback, does nothing.
            if (parentTransaction == Guid.Empty && transaction != Guid.Empty)
            {
                if (connectionOdbc != null)
                {
                    connectionOdbc.CommitTransaction(transaction);
                }
                else if (connectionProxy != null)
                {
                    connectionProxy.CommitTransaction(transaction);
                }
                transaction = Guid.Empty;                
            }
        }

        public void RollbackTransaction()
        {
            if (parentTransaction == Guid.Empty && transaction != Guid.Empty)
            {
                if (connectionOdbc != null)
                {
                    connectionOdbc.RollbackTransaction(transaction);
                }
                else if (connectionProxy != null)
                {
                    connectionProxy.RollbackTransaction(transaction);
                }                
                transaction = Guid.Empty;
            }
        }

        public static implicit operator Guid(DatabaseTransaction t)
        {
            // A null wrapper converts to Guid.Empty. Otherwise the parent id takes precedence over
            // this object's own id.
            return t == null ? Guid.Empty : t.parentTransaction != Guid.Empty ? t.parentTransaction : t.transaction;
        }
    }
}
