/*
 * Wraps a Revit Transaction for one document and logs each step. It raises Disposed once so that
 * TransactionMachine can stop tracking the document. After disposal, Commit, Start and Rollback
 * return Uninitialized without calling Revit.
 */
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit.Transactions;

public sealed class TransactionToken : ITransactionToken
{
	private readonly ILogger logger;
	private Transaction? transaction;
	private string? message;
	private bool disposed;

	public Document Document { get; }

	public event Action<TransactionToken>? Disposed;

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
		logger.LogDebug(
			"Committing transaction with message {Message}.",
			message ?? "{empty}");

		return transaction?.Commit() ?? TransactionStatus.Uninitialized;
	}

	public TransactionStatus Start(string? message = null)
	{
		// A blank or null message is replaced by a fixed default name, so Revit always receives a
		// non-empty transaction name; the log line still shows the caller's raw message.
		this.message = string.IsNullOrWhiteSpace(message) ? "ALMETIA Transtaction" : message;
		logger.LogDebug(
			"Starting transaction with message {Message}.",
			message ?? "{empty}");

		return transaction?.Start(this.message) ?? TransactionStatus.Uninitialized;
	}

	public TransactionStatus Rollback()
	{
		logger.LogDebug(
			"Rolling back transaction with message {Message}.",
			message ?? "{empty");

		return transaction?.RollBack() ?? TransactionStatus.Uninitialized;
	}

	public void Dispose()
	{
		// The disposed flag limits CleanUp, and so the Disposed event, to one run.
		if (!disposed)
		{
			CleanUp();
		}
	}

	private void CleanUp()
	{
		transaction?.Dispose();
		transaction = null;
		Disposed?.Invoke(this);
		disposed = true;
	}
}
