/*
 * Wraps a Revit SubTransaction for a document that already has a tracked transaction, logging each
 * step with the message given to Start. After Dispose, Commit, Start and Rollback return
 * Uninitialized without calling Revit.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Revit.Transactions;

public sealed class SubTransactionToken : ITransactionToken
{
	private readonly ILogger logger;
	private SubTransaction? transaction;
	private string? message;

	public Document Document { get; }

	public SubTransactionToken(Document doc)
	{
		doc.ThrowIfNull(nameof(doc));
		logger = PluginFacade.GetLogger<SubTransactionToken>();
		logger.LogInformation("Creating new sub transaction for document {DocumentTitle}.", doc.Title);
		transaction = new SubTransaction(doc);
		Document = doc;
	}

	public TransactionStatus Commit()
	{
		logger.LogInformation(
			"Committing sub transaction with message {Message}.",
			message ?? "{empty}");

		return transaction?.Commit() ?? TransactionStatus.Uninitialized;
	}

	public TransactionStatus Start(string? message = null)
	{
		logger.LogInformation(
			"Starting sub transaction with message {Message}.",
			message ?? "{empty}");

		this.message = message;
		// The message is kept only for logging, because SubTransaction.Start takes no name.
		return transaction?.Start() ?? TransactionStatus.Uninitialized;
	}

	public TransactionStatus Rollback()
	{
		logger.LogInformation(
			"Rolling back sub transaction with message {Message}.",
			message ?? "{empty}");

		return transaction?.RollBack() ?? TransactionStatus.Uninitialized;
	}

	public void Dispose()
	{
		transaction?.Dispose();
		// Clearing the field makes a second Dispose do nothing.
		transaction = null;
	}
}
