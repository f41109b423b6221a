/*
 * Wraps a Revit SubTransaction behind ITransactionToken and logs each step at information level.
 * Once disposed, Start, Commit and Rollback return Uninitialized.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Transactions;

public sealed class SubTransactionToken : ITransactionToken
{
    private readonly ILogger logger;
    /// <summary>
    /// Set to null by Dispose; the null-conditional calls below depend on that.
    /// </summary>
    private SubTransaction transaction;
    private string message;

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
        logger.LogInformation("Committing sub transaction with message {Message}.", message ?? "{empty}");

        return transaction?.Commit() ?? TransactionStatus.Uninitialized;
    }

    public TransactionStatus Start(string message = null)
    {
        logger.LogInformation("Starting sub transaction with message {Message}.", message ?? "{empty}");

        // Kept only for the log lines; SubTransaction.Start takes no name.
        this.message = message;

        return transaction?.Start() ?? TransactionStatus.Uninitialized;
    }

    public TransactionStatus Rollback()
    {
        logger.LogInformation("Rolling back sub transaction with message {Message}.", message ?? "{empty}");

        return transaction?.RollBack() ?? TransactionStatus.Uninitialized;
    }

    public void Dispose()
    {
        transaction?.Dispose();
        transaction = null;
    }
}
