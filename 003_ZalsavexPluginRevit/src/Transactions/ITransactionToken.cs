/*
 * Disposable wrapper over a Revit transaction on Document. Start takes an optional message, and
 * Start, Commit and Rollback each return Revit's TransactionStatus.
 */
using Autodesk.Revit.DB;
using System;

namespace Zalsavex.Plugin.Revit.Transactions;

public interface ITransactionToken : IDisposable
{
  Document Document { get; }
  TransactionStatus Start(string? message = null);
  TransactionStatus Commit();
  TransactionStatus Rollback();
}
