/*
 * Runs a delegate inside a transaction token from TransactionMachine, which is a top-level
 * transaction or a sub-transaction depending on whether one is already open for the document. The
 * token is disposed when each call ends.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using System;

namespace Zalsavex.Plugin.Revit.Transactions
{
    internal class RevitTransactionsService
    {
        private readonly TransactionMachine transactionMachine;

        public RevitTransactionsService(TransactionMachine transactionMachine)
        {
            this.transactionMachine = transactionMachine;
        }

        /// <summary>
        /// Commits only after func returns; if the transaction does not start, func is not run and
        /// default(T) is returned. If func throws, the token is disposed without Commit.
        /// </summary>
        public T ExecuteInTransaction<T>(Func<T> func, Document doc, string transactionMessage = null)
        {
            func.ThrowIfNull(nameof(func));
            doc.ThrowIfNull(nameof(doc));

            T result = default;

            using (var transaction = transactionMachine.StartNewTransaction(doc))
            {
                if (transaction.Start(transactionMessage) == TransactionStatus.Started)
                {
                    result = func();

                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }

                return result;
            }
        }

        /// <summary>
        /// Runs func and then always rolls back, so its changes never stay in the document while
        /// its result is still returned; if the transaction does not start, func is skipped and
        /// default(T) is returned.
        /// </summary>
        public T ExecuteInTransactionWithRollback<T>(Func<T> func, Document doc, string transactionMessage = null)
        {
            func.ThrowIfNull(nameof(func));
            doc.ThrowIfNull(nameof(doc));

            T result = default;

            using (var transaction = transactionMachine.StartNewTransaction(doc))
            {
                if (transaction.Start(transactionMessage) == TransactionStatus.Started)
                {
                    try
                    {
                        result = func();
                    }
                    finally
                    {
                        transaction.Rollback();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// doc has no separate check here; StartNewTransaction throws on a null document.
        /// </summary>
        public void ExecuteInTransaction(Action action, Document doc, string transactionMessage = null)
        {
            action.ThrowIfNull(nameof(action));

            using (var transaction = transactionMachine.StartNewTransaction(doc))
            {
                if (transaction.Start(transactionMessage) == TransactionStatus.Started)
                {
                    action();

                    transaction.Commit();
                }
                else
                {
                    transaction.Rollback();
                }
            }
        }
    }
}
