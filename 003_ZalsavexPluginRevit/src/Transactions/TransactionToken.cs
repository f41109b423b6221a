/*
 * Wraps a Revit Transaction behind ITransactionToken, gives it a name when Start receives a blank
 * one, and raises Disposed once so TransactionMachine can forget it. Once disposed, Start, Commit
 * and Rollback return Uninitialized.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using System;

namespace Zalsavex.Plugin.Revit.Transactions
{
    public sealed class TransactionToken : ITransactionToken
    {
        private readonly ILogger logger;
        private Transaction transaction;
        private string message;
        private bool disposed;

        public event Action<TransactionToken> Disposed;

        public Document Document { get; }

        public TransactionToken(Document doc)
        {
            doc.ThrowIfNull(nameof(doc));

            logger = PluginFacade.GetLogger<TransactionToken>();
            logger.LogDebug("Creating new transaction for document {DocumentTitle}.", doc.Title);

            transaction = new Transaction(doc);
            Document = doc;
        }

        public TransactionStatus Commit()
        {
            logger.LogDebug("Committing transaction with message {Message}.", message ?? "{empty}");

            return transaction?.Commit() ?? TransactionStatus.Uninitialized;
        }

        public TransactionStatus Start(string message = null)
        {
            // A null or whitespace message is replaced by a fixed name, and the Revit transaction
            // always starts with the stored name.
            this.message = string.IsNullOrWhiteSpace(message) ? "ALMETIA Transtaction" : message;

            // This logs the argument, not the stored name, so a blank message shows as "{empty}".
            logger.LogDebug("Starting transaction with message {Message}.", message ?? "{empty}");

            return transaction?.Start(this.message) ?? TransactionStatus.Uninitialized;
        }

        public TransactionStatus Rollback()
        {
            logger.LogDebug("Rolling back transaction with message {Message}.", message ?? "{empty");

            return transaction?.RollBack() ?? TransactionStatus.Uninitialized;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless and keeps the Disposed event from
            // firing twice.
            if (!disposed)
            {
                CleanUp();
            }
        }

        private void CleanUp()
        {
            transaction?.Dispose();
            transaction = null;

            // Raised after the Revit transaction is released, so handlers see the token already
            // emptied.
            Disposed?.Invoke(this);

            disposed = true;
        }
    }
}
