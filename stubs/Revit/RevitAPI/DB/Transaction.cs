// Stand-in for Revit's API (RevitAPI): transactions and sub-transactions over the in-memory document.
// Commit keeps the changes and reports them (DocumentChanged); RollBack undoes them. Written from the add-in's calls only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit's TransactionStatus also has members this stub leaves out, such as Pending and Error.
    /// </summary>
    public enum TransactionStatus
    {
        Uninitialized = 0,
        Started = 1,
        RolledBack = 2,
        Committed = 3,
    }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private string name;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document)
            : this(document, string.Empty)
        {
        }

        public Transaction(Document document, string name)
        {
            this.document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
            this.name = name;
        }

        public TransactionStatus Start() => Start(name);

        public TransactionStatus Start(string transactionName)
        {
            if (status != TransactionStatus.Uninitialized)
            {
                throw new Exceptions.InvalidOperationException("The transaction has already been started.");
            }

            if (string.IsNullOrEmpty(transactionName))
            {
                throw new Exceptions.ArgumentException("A transaction needs a name.");
            }

            name = transactionName;
            document.BeginTransaction(this);
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// This stub's Commit always reports Committed. In Revit, failure handling during a commit
        /// can roll the transaction back, and Commit then returns a different status.
        /// </summary>
        public TransactionStatus Commit()
        {
            RequireStarted();
            status = TransactionStatus.Committed;
            document.EndTransaction(this, commit: true);
            return status;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            status = TransactionStatus.RolledBack;
            document.EndTransaction(this, commit: false);
            return status;
        }

        public string GetName() => name;

        private void RequireStarted()
        {
            if (status != TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            }
        }

        /// <summary>A transaction still open when disposed is rolled back.</summary>
        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }

    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document)
        {
            this.document = document ?? throw new Exceptions.ArgumentNullException(nameof(document));
        }

        public TransactionStatus Start()
        {
            if (status != TransactionStatus.Uninitialized)
            {
                throw new Exceptions.InvalidOperationException("The sub-transaction has already been started.");
            }

            document.BeginSubTransaction();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            document.EndSubTransaction(commit: true);
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            document.EndSubTransaction(commit: false);
            return status = TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;

        private void RequireStarted()
        {
            if (status != TransactionStatus.Started)
            {
                throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
            }
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started)
            {
                RollBack();
            }
        }
    }
}
