// Stand-in for Revit's API (RevitAPI): the application objects. They hold the open documents and the
// application/document events, which the stand-in raises itself (open, close, save, commit) or on the
// host program's request. Written from the add-in's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType
    {
        Unknown = -1,
        English_USA = 0,
        German = 1,
        Spanish = 2,
        French = 3,
        Italian = 4,
        Dutch = 5,
        Chinese_Simplified = 6,
        Chinese_Traditional = 7,
        Japanese = 8,
        Korean = 9,
        Russian = 10,
        Czech = 11,
        Polish = 12,
        Hungarian = 13,
        Brazilian_Portuguese = 14,
        English_GB = 15,
    }

    /// <summary>The application as seen during start-up: version, language and the application events.</summary>
    public class ControlledApplication
    {
        internal ControlledApplication(string versionNumber, string versionBuild, LanguageType language)
        {
            VersionNumber = versionNumber;
            VersionBuild = versionBuild;
            VersionName = $"Autodesk Revit {versionNumber} (stand-in)";
            Language = language;
        }

        public string VersionNumber { get; }
        public string VersionBuild { get; }
        public string VersionName { get; }
        public LanguageType Language { get; }

        public event EventHandler<ApplicationInitializedEventArgs>? ApplicationInitialized;
        public event EventHandler<DocumentCreatingEventArgs>? DocumentCreating;
        public event EventHandler<DocumentCreatedEventArgs>? DocumentCreated;
        public event EventHandler<DocumentOpeningEventArgs>? DocumentOpening;
        public event EventHandler<DocumentOpenedEventArgs>? DocumentOpened;
        public event EventHandler<DocumentSavedEventArgs>? DocumentSaved;
        public event EventHandler<DocumentSavedAsEventArgs>? DocumentSavedAs;
        public event EventHandler<DocumentClosingEventArgs>? DocumentClosing;
        public event EventHandler<DocumentClosedEventArgs>? DocumentClosed;
        public event EventHandler<DocumentChangedEventArgs>? DocumentChanged;
        public event EventHandler<DocumentPrintingEventArgs>? DocumentPrinting;
        public event EventHandler<DocumentPrintedEventArgs>? DocumentPrinted;
        public event EventHandler<DocumentReloadedLatestEventArgs>? DocumentReloadedLatest;
        public event EventHandler<DocumentSynchronizingWithCentralEventArgs>? DocumentSynchronizingWithCentral;
        public event EventHandler<DocumentSynchronizedWithCentralEventArgs>? DocumentSynchronizedWithCentral;

        internal Application? Application { get; set; }

        /// <summary>Lists who subscribed to which event (for the host's report).</summary>
        internal IEnumerable<string> DescribeSubscribers()
        {
            var events = new (string Name, Delegate? Handler)[]
            {
                (nameof(ApplicationInitialized), ApplicationInitialized), (nameof(DocumentCreating), DocumentCreating),
                (nameof(DocumentCreated), DocumentCreated), (nameof(DocumentOpening), DocumentOpening), (nameof(DocumentOpened), DocumentOpened),
                (nameof(DocumentSaved), DocumentSaved), (nameof(DocumentSavedAs), DocumentSavedAs), (nameof(DocumentClosing), DocumentClosing),
                (nameof(DocumentClosed), DocumentClosed), (nameof(DocumentChanged), DocumentChanged), (nameof(DocumentPrinting), DocumentPrinting),
                (nameof(DocumentPrinted), DocumentPrinted), (nameof(DocumentReloadedLatest), DocumentReloadedLatest),
                (nameof(DocumentSynchronizingWithCentral), DocumentSynchronizingWithCentral),
                (nameof(DocumentSynchronizedWithCentral), DocumentSynchronizedWithCentral),
            };
            return events.Where(e => e.Handler != null)
                .SelectMany(e => e.Handler!.GetInvocationList().Select(d => $"{e.Name} -> {d.Method.DeclaringType?.FullName}.{d.Method.Name}"));
        }

        internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(Application, new ApplicationInitializedEventArgs());
        internal void RaiseDocumentCreating() => DocumentCreating?.Invoke(Application, new DocumentCreatingEventArgs());
        internal void RaiseDocumentCreated(Document document) => DocumentCreated?.Invoke(Application, new DocumentCreatedEventArgs(document));
        internal void RaiseDocumentOpening() => DocumentOpening?.Invoke(Application, new DocumentOpeningEventArgs());
        internal void RaiseDocumentOpened(Document document) => DocumentOpened?.Invoke(Application, new DocumentOpenedEventArgs(document));
        internal void RaiseDocumentSavedAs(Document document, string originalPath) => DocumentSavedAs?.Invoke(Application, new DocumentSavedAsEventArgs(document, originalPath));
        internal void RaiseDocumentClosing(Document document) => DocumentClosing?.Invoke(Application, new DocumentClosingEventArgs(document));
        internal void RaiseDocumentClosed() => DocumentClosed?.Invoke(Application, new DocumentClosedEventArgs());
        internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(Application, args);

        internal void AddDocumentChanged(EventHandler<DocumentChangedEventArgs> handler) => DocumentChanged += handler;
        internal void RemoveDocumentChanged(EventHandler<DocumentChangedEventArgs> handler) => DocumentChanged -= handler;
        internal void AddPrinting(EventHandler<DocumentPrintingEventArgs> handler) => DocumentPrinting += handler;
        internal void RemovePrinting(EventHandler<DocumentPrintingEventArgs> handler) => DocumentPrinting -= handler;
        internal void AddPrinted(EventHandler<DocumentPrintedEventArgs> handler) => DocumentPrinted += handler;
        internal void RemovePrinted(EventHandler<DocumentPrintedEventArgs> handler) => DocumentPrinted -= handler;
        internal void AddReloaded(EventHandler<DocumentReloadedLatestEventArgs> handler) => DocumentReloadedLatest += handler;
        internal void RemoveReloaded(EventHandler<DocumentReloadedLatestEventArgs> handler) => DocumentReloadedLatest -= handler;
        internal void AddSyncing(EventHandler<DocumentSynchronizingWithCentralEventArgs> handler) => DocumentSynchronizingWithCentral += handler;
        internal void RemoveSyncing(EventHandler<DocumentSynchronizingWithCentralEventArgs> handler) => DocumentSynchronizingWithCentral -= handler;
        internal void AddSynced(EventHandler<DocumentSynchronizedWithCentralEventArgs> handler) => DocumentSynchronizedWithCentral += handler;
        internal void RemoveSynced(EventHandler<DocumentSynchronizedWithCentralEventArgs> handler) => DocumentSynchronizedWithCentral -= handler;
    }

    /// <summary>The running application: open documents and the same events as <see cref="ControlledApplication"/>.</summary>
    public class Application
    {
        private readonly List<Document> documents = new();
        private int nextDocumentId = 1;

        /// <summary>
        /// Public here so a host program can build the application itself; Revit's Application has
        /// no public constructor and reaches add-ins only through Revit.
        /// </summary>
        public Application(string versionNumber, string versionBuild, LanguageType language = LanguageType.English_USA)
        {
            ControlledApplication = new ControlledApplication(versionNumber, versionBuild, language) { Application = this };
        }

        public ControlledApplication ControlledApplication { get; }
        public string VersionBuild => ControlledApplication.VersionBuild;
        public DocumentSet Documents => new DocumentSet(documents);

        /// <summary>Shortest curve length and thinnest layer the model accepts, in feet.</summary>
        public double ShortCurveTolerance => 1.0 / 256.0;
        public static double MinimumThickness => 1.0 / 256.0;

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged
        {
            add => ControlledApplication.AddDocumentChanged(value);
            remove => ControlledApplication.RemoveDocumentChanged(value);
        }

        public event EventHandler<DocumentPrintingEventArgs> DocumentPrinting
        {
            add => ControlledApplication.AddPrinting(value);
            remove => ControlledApplication.RemovePrinting(value);
        }

        public event EventHandler<DocumentPrintedEventArgs> DocumentPrinted
        {
            add => ControlledApplication.AddPrinted(value);
            remove => ControlledApplication.RemovePrinted(value);
        }

        public event EventHandler<DocumentReloadedLatestEventArgs> DocumentReloadedLatest
        {
            add => ControlledApplication.AddReloaded(value);
            remove => ControlledApplication.RemoveReloaded(value);
        }

        public event EventHandler<DocumentSynchronizingWithCentralEventArgs> DocumentSynchronizingWithCentral
        {
            add => ControlledApplication.AddSyncing(value);
            remove => ControlledApplication.RemoveSyncing(value);
        }

        public event EventHandler<DocumentSynchronizedWithCentralEventArgs> DocumentSynchronizedWithCentral
        {
            add => ControlledApplication.AddSynced(value);
            remove => ControlledApplication.RemoveSynced(value);
        }

        /// <summary>Opens a document file of the stand-in's format (StandIn/DocumentFile.cs), raising DocumentOpening/Opened.</summary>
        public Document OpenDocumentFile(string fileName)
        {
            var fullPath = System.IO.Path.GetFullPath(fileName);
            if (documents.FirstOrDefault(d => d.SourceFile == fullPath) is { } open)
            {
                return open;
            }

            ControlledApplication.RaiseDocumentOpening();
            var document = StandIn.DocumentFile.Load(this, fileName);
            AddDocument(document);
            ControlledApplication.RaiseDocumentOpened(document);
            return document;
        }

        /// <summary>Creates an empty project document, raising DocumentCreating/Created.</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            ControlledApplication.RaiseDocumentCreating();
            // templateFileName is ignored, so any name, even one naming no file, gives the same
            // empty document named after the next document number; Revit builds the new project
            // from that template file and throws when the file cannot be found.
            var document = StandIn.DocumentFile.CreateEmpty(this, $"Project{nextDocumentId}");
            AddDocument(document);
            ControlledApplication.RaiseDocumentCreated(document);
            return document;
        }

        public Document NewProjectDocument(UnitSystem unitSystem)
        {
            var document = NewProjectDocument(string.Empty);
            document.UnitSystem = unitSystem;
            document.Units = new Units(unitSystem);
            return document;
        }

        internal void AddDocument(Document document)
        {
            documents.Add(document);
            nextDocumentId++;
        }

        internal void CloseDocument(Document document)
        {
            if (!documents.Contains(document))
            {
                return;
            }

            if (document.HasOpenTransaction)
            {
                throw new Exceptions.InvalidOperationException("The document has an open transaction.");
            }

            ControlledApplication.RaiseDocumentClosing(document);
            documents.Remove(document);
            document.MarkClosed();
            ControlledApplication.RaiseDocumentClosed();
        }

        internal void RaiseDocumentChanged(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted, IList<string> transactionNames) =>
            ControlledApplication.RaiseDocumentChanged(new DocumentChangedEventArgs(document, added, modified, deleted, transactionNames));
    }

    /// <summary>
    /// Holds a copy of the open documents taken when Application.Documents is read, so later opens
    /// and closes do not show in it, and offers only IsEmpty and enumeration; Revit's DocumentSet
    /// also has Size, Contains, Insert, Erase and iterators.
    /// </summary>
    public class DocumentSet : IEnumerable<Document>
    {
        private readonly List<Document> documents;

        internal DocumentSet(IEnumerable<Document> documents)
        {
            this.documents = documents.ToList();
        }

        public bool IsEmpty => documents.Count == 0;
        public IEnumerator<Document> GetEnumerator() => documents.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
