// Stand-in for Revit's API (RevitAPI): arguments of the application and document events.
// Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIPostEventStatus
    {
        Succeeded = 0,
    }

    public class RevitAPIEventArgs : EventArgs
    {
    }

    public class RevitAPIPreEventArgs : RevitAPIEventArgs
    {
    }

    public class RevitAPIPostEventArgs : RevitAPIEventArgs
    {
        public RevitAPIPostEventStatus Status { get; init; } = RevitAPIPostEventStatus.Succeeded;
    }

    public class ApplicationInitializedEventArgs : RevitAPIEventArgs
    {
    }

    public class DocumentCreatingEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentCreatingEventArgs()
        {
        }
    }

    public class DocumentCreatedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentCreatedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentOpeningEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentOpeningEventArgs()
        {
        }
    }

    public class DocumentOpenedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentOpenedEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentSavedEventArgs : RevitAPIPostEventArgs
    {
        /// <summary>
        /// No constructor sets Document, so it stays null here and in the printing, printed, reload
        /// and synchronize argument classes below. Revit's arguments carry the document the event
        /// concerns.
        /// </summary>
        public Document Document { get; }
    }

    public class DocumentSavedAsEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentSavedAsEventArgs(Document document, string originalPath)
        {
            Document = document;
            OriginalPath = originalPath;
        }

        public Document Document { get; }
        public string OriginalPath { get; }
    }

    public class DocumentClosingEventArgs : RevitAPIPreEventArgs
    {
        internal DocumentClosingEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class DocumentClosedEventArgs : RevitAPIPostEventArgs
    {
        internal DocumentClosedEventArgs()
        {
        }
    }

    public class DocumentPrintingEventArgs : RevitAPIPreEventArgs
    {
        public Document Document { get; }
    }

    public class DocumentPrintedEventArgs : RevitAPIPostEventArgs
    {
        public Document Document { get; }
    }

    public class DocumentReloadedLatestEventArgs : RevitAPIPostEventArgs
    {
        public Document Document { get; }
    }

    public class DocumentSynchronizingWithCentralEventArgs : RevitAPIPreEventArgs
    {
        public Document Document { get; }
        /// <summary>
        /// Options is never set either, so it is null in this stub.
        /// </summary>
        public SynchronizeWithCentralOptions Options { get; }
    }

    public class DocumentSynchronizedWithCentralEventArgs : RevitAPIPostEventArgs
    {
        public Document Document { get; }
    }

    /// <summary>What one committed transaction added, modified and deleted.</summary>
    public class DocumentChangedEventArgs : RevitAPIEventArgs
    {
        private readonly Document document;
        private readonly ICollection<ElementId> added;
        private readonly ICollection<ElementId> modified;
        private readonly ICollection<ElementId> deleted;
        private readonly IList<string> transactionNames;

        internal DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> transactionNames)
        {
            this.document = document;
            this.added = added;
            this.modified = modified;
            this.deleted = deleted;
            this.transactionNames = transactionNames;
        }

        public Document GetDocument() => document;
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => added.Where(id => filter.PassesFilter(document, id)).ToList();
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => modified.Where(id => filter.PassesFilter(document, id)).ToList();
        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
        public IList<string> GetTransactionNames() => transactionNames.ToList();
    }
}
