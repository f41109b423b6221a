/*
 * Runs delegates inside transactions taken from TransactionMachine. It gets a full transaction, or
 * a sub-transaction when one is already open for the document. Each method disposes its token when
 * done. If Start does not report Started, the work is skipped and default(T) is returned.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using System;

namespace Zalsavex.Plugin.Revit.Transactions;

internal class RevitTransactionsService
{
	private readonly TransactionMachine transactionMachine;

	public RevitTransactionsService(TransactionMachine transactionMachine)
	{
		this.transactionMachine = transactionMachine;
	}

	public T ExecuteInTransaction<T>(Func<T> func, Document doc, string? transactionMessage = null)
	{
		func.ThrowIfNull(nameof(func));
		doc.ThrowIfNull(nameof(doc));
		T? result = default;
		using (var transaction = transactionMachine.StartNewTransaction(doc))
		{
			if (transaction.Start(transactionMessage) == TransactionStatus.Started)
			{
				result = func.Invoke();
				transaction.Commit();
			}
			else
			{
				transaction.Rollback();
			}

			return result!;
		}
	}

	/// <summary>
	/// Always rolls back, so func's document changes are discarded and only its return value
	/// survives. The rollback sits in finally, so it also runs when func throws.
	/// </summary>
	public T ExecuteInTransactionWithRollback<T>(Func<T> func, Document doc, string? transactionMessage = null)
	{
		func.ThrowIfNull(nameof(func));
		doc.ThrowIfNull(nameof(doc));
		T? result = default;
		using (var transaction = transactionMachine.StartNewTransaction(doc))
		{
			if (transaction.Start(transactionMessage) != TransactionStatus.Started)
			{
				return result!;
			}

			try
			{
				result = func.Invoke();
			}
			finally
			{
				transaction.Rollback();
			}

			return result!;
		}
	}

	public void ExecuteInTransaction(Action action, Document doc, string? transactionMessage = null)
	{
		action.ThrowIfNull(nameof(action));
		using (var transaction = transactionMachine.StartNewTransaction(doc))
		{
			if (transaction.Start(transactionMessage) == TransactionStatus.Started)
			{
				action.Invoke();
				transaction.Commit();
			}
			else
			{
				transaction.Rollback();
			}
		}
	}
}
