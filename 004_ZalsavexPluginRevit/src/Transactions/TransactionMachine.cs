/*
 * Hands out transaction tokens per document. The first request gets a TransactionToken that is
 * tracked until it is disposed. Any request made while that token is tracked gets an untracked
 * SubTransactionToken.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Transactions;

public class TransactionMachine
{
	private readonly Dictionary<Document, TransactionToken> transactions;
	private readonly ILogger<TransactionMachine> logger;

	public TransactionMachine(ILogger<TransactionMachine> logger)
	{
		this.logger = logger;
		transactions = [];
	}

	public ITransactionToken StartNewTransaction(Document doc)
	{
		doc.ThrowIfNull(nameof(doc));
		logger.LogDebug("Requesting new transaction for document {DocumentTitle}.", doc.Title);
		if (transactions.ContainsKey(doc))
		{
			return new SubTransactionToken(doc);
		}

		var transaction = new TransactionToken(doc);
		// Disposing the token removes the entry, so the next request for this document starts a
		// full transaction again.
		transaction.Disposed += transaction => transactions.Remove(transaction.Document);
		transactions[doc] = transaction;
		return transaction;
	}

	public ITransactionToken? GetActiveTransaction(Document doc)
	{
		doc.ThrowIfNull(nameof(doc));
		return transactions.TryGetValue(doc, out var transaction) ? transaction : null;
	}
}
