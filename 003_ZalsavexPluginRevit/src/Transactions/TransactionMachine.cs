/*
 * Hands out transaction tokens for each document: the first request opens a top-level
 * TransactionToken and records it, and requests made while it is recorded get an untracked
 * SubTransactionToken. The record is removed when the top-level token is disposed.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Transactions
{
    public class TransactionMachine
    {
        /// <summary>
        /// At most one top-level token per document, cleared through the token's Disposed event.
        /// </summary>
        private readonly Dictionary<Document, TransactionToken> transactions;
        private readonly ILogger<TransactionMachine> logger;

        public TransactionMachine(ILogger<TransactionMachine> logger)
        {
            this.logger = logger;
            transactions = new Dictionary<Document, TransactionToken>();
        }

        public ITransactionToken StartNewTransaction(Document doc)
        {
            doc.ThrowIfNull(nameof(doc));
            logger.LogDebug("Requesting new transaction for document {DocumentTitle}.", doc.Title);

            // An open top-level transaction turns later requests into nested sub-transactions.
            if (transactions.ContainsKey(doc))
            {
                return new SubTransactionToken(doc);
            }

            var token = new TransactionToken(doc);
            // Removing the entry on dispose makes the next request start a new top-level
            // transaction.
            token.Disposed += transaction =>
            {
                transactions.Remove(transaction.Document);
            };
            transactions[doc] = token;

            return token;
        }

        public ITransactionToken GetActiveTransaction(Document doc)
        {
            doc.ThrowIfNull(nameof(doc));

            if (transactions.TryGetValue(doc, out var transaction))
            {
                return transaction;
            }

            return null;
        }
    }
}
