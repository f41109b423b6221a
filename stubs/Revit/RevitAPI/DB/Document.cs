// Stand-in for Revit's API (RevitAPI): an in-memory document. It holds elements, keeps an undo journal for the
// open transaction, and reports added/modified/deleted ids through Application.DocumentChanged on commit.
// Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds elements by id and turns every edit into undo actions kept in journals on a stack. A
    /// transaction pushes the bottom journal and each sub-transaction pushes another. A committed
    /// sub-journal is appended to the one below it, and a rolled-back journal is replayed newest
    /// first. Ids touched since the transaction began are collected in the added, modified and
    /// deleted sets. On commit they go to Application.RaiseDocumentChanged, but only when at least
    /// one set is non-empty.
    /// </summary>
    public class Document
    {
        private readonly Dictionary<long, Element> elements = new();
        private readonly List<Transaction> openTransactions = new();
        private readonly Stack<List<Action>> undoJournals = new();
        private readonly HashSet<long> added = new();
        private readonly HashSet<long> modified = new();
        private readonly HashSet<long> deleted = new();
        private long nextId = 1;
        private bool closed;

        internal Document(Application application, string title, string pathName)
        {
            Application = application;
            Title = title;
            PathName = pathName;
        }

        public Application Application { get; }
        public string Title { get; internal set; }
        public string PathName { get; internal set; }
        public Guid CreationGUID { get; internal set; } = Guid.NewGuid();
        public bool IsFamilyDocument { get; internal set; }
        public bool IsWorkshared { get; internal set; }
        public bool IsModelInCloud { get; internal set; }
        internal string SourceFile { get; set; } = string.Empty;
        public bool IsValidObject => !closed;
        public Settings Settings { get; } = new();
        public ProjectInfo? ProjectInformation => Elements.OfType<ProjectInfo>().FirstOrDefault();
        public ProjectLocation ActiveProjectLocation { get; } = new();
        public PrintManager PrintManager => printManager ??= new PrintManager(this);
        private PrintManager? printManager;
        internal Units Units { get; set; } = new Units(UnitSystem.Imperial);
        internal UnitSystem UnitSystem { get; set; } = UnitSystem.Imperial;

        /// <summary>The view the UI made active; the first view of the document until then.</summary>
        public View? ActiveView
        {
            get => activeView ?? Elements.OfType<View>().FirstOrDefault(v => !v.IsTemplate);
            internal set => activeView = value;
        }

        private View? activeView;

        internal IEnumerable<Element> Elements => elements.Values.OrderBy(e => e.Id.Value);

        internal bool Contains(Element element) => elements.TryGetValue(element.Id.Value, out var found) && ReferenceEquals(found, element);

        public Element? GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out var element) ? element : null;

        public Units GetUnits() => Units;

        public ModelPath? GetWorksharingCentralModelPath() => IsWorkshared ? new ModelPath(PathName) : null;

        public ModelPath? GetCloudModelPath() => IsModelInCloud ? new ModelPath(PathName) : throw new Exceptions.InvalidOperationException("The document is not a cloud model.");

        /// <summary>Deletes an element and the elements hosted by, typed by or owned by it; returns all deleted ids.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            RequireTransaction();
            var result = new List<ElementId>();
            if (GetElement(elementId) is { } element)
            {
                foreach (var dependent in element.GetDependentElements(null))
                {
                    result.AddRange(Delete(dependent));
                }

                Remove(element);
                result.Add(elementId);
            }

            return result;
        }

        /// <summary>Closing raises DocumentClosing and DocumentClosed and makes the document invalid.</summary>
        public bool Close(bool saveModified)
        {
            // Unlike Revit, which saves first when saveModified is true, this ignores the flag and
            // never saves, and it always returns true.
            Application.CloseDocument(this);
            return true;
        }

        /// <summary>Writes the document file (StandIn/DocumentFile.cs format) and raises DocumentSavedAs.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (System.IO.File.Exists(filepath) && !options.OverwriteExistingFile)
            {
                throw new Exceptions.InvalidOperationException($"The file {filepath} already exists.");
            }

            StandIn.DocumentFile.Save(this, filepath);
            SourceFile = System.IO.Path.GetFullPath(filepath);
            var original = PathName;
            PathName = filepath;
            Title = System.IO.Path.GetFileNameWithoutExtension(filepath);
            Application.ControlledApplication.RaiseDocumentSavedAs(this, original);
        }

        /// <summary>The stand-in renders nothing: no image file is written.</summary>
        /// <summary>Nothing is rendered: each view of the set is written as a blank PNG of the size the options ask for.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            foreach (var view in options.ViewIds.Select(GetElement).OfType<View>())
            {
                StandIn.BlankImage.WritePng($"{options.FilePath} - {view.Name}.png", StandIn.BlankImage.PixelSize(view, options));
            }
        }

        // ----- element store used by the stand-in's loader and by element creation -----

        internal long NewId() => nextId++;

        internal void Load(Element element)
        {
            element.Document = this;
            elements[element.Id.Value] = element;
            nextId = Math.Max(nextId, element.Id.Value + 1);
        }

        internal T Create<T>(T element, string name = "")
            where T : Element
        {
            RequireTransaction();
            element.Id = new ElementId(NewId());
            element.UniqueId = $"{CreationGUID}-{element.Id.Value:x8}";
            element.SetNameSilently(name);
            Load(element);
            added.Add(element.Id.Value);
            undoJournals.Peek().Add(() =>
            {
                elements.Remove(element.Id.Value);
                added.Remove(element.Id.Value);
            });
            return element;
        }

        private void Remove(Element element)
        {
            elements.Remove(element.Id.Value);
            var wasAdded = added.Remove(element.Id.Value);
            modified.Remove(element.Id.Value);
            if (!wasAdded)
            {
                deleted.Add(element.Id.Value);
            }

            undoJournals.Peek().Add(() =>
            {
                Load(element);
                deleted.Remove(element.Id.Value);
                if (wasAdded)
                {
                    added.Add(element.Id.Value);
                }
            });
        }

        internal void RecordChange<T>(Element element, Action apply, Func<T> current, Action<T> restore)
        {
            if (!elements.ContainsKey(element.Id.Value))
            {
                // An element that is not (yet) part of a document is being filled in.
                apply();
                return;
            }

            RequireTransaction();
            var old = current();
            var oldVersion = element.VersionGuid;
            var wasModified = modified.Contains(element.Id.Value);
            apply();
            element.VersionGuid = Guid.NewGuid();
            if (!added.Contains(element.Id.Value))
            {
                modified.Add(element.Id.Value);
            }

            undoJournals.Peek().Add(() =>
            {
                restore(old);
                element.VersionGuid = oldVersion;
                if (!wasModified)
                {
                    modified.Remove(element.Id.Value);
                }
            });
        }

        internal void RequireTransaction()
        {
            if (undoJournals.Count == 0)
            {
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of a transaction.");
            }
        }

        // ----- transactions -----

        internal bool HasOpenTransaction => openTransactions.Count > 0;

        internal void BeginTransaction(Transaction transaction)
        {
            if (closed)
            {
                throw new Exceptions.InvalidOperationException("The document is closed.");
            }

            if (openTransactions.Count > 0)
            {
                throw new Exceptions.InvalidOperationException("A transaction is already open in this document.");
            }

            openTransactions.Add(transaction);
            undoJournals.Push(new List<Action>());
        }

        internal void BeginSubTransaction()
        {
            if (openTransactions.Count == 0)
            {
                throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            }

            undoJournals.Push(new List<Action>());
        }

        internal void EndSubTransaction(bool commit)
        {
            var journal = undoJournals.Pop();
            if (commit)
            {
                undoJournals.Peek().AddRange(journal);
            }
            else
            {
                Undo(journal);
            }
        }

        internal void EndTransaction(Transaction transaction, bool commit)
        {
            openTransactions.Remove(transaction);
            var journal = undoJournals.Pop();
            if (!commit)
            {
                Undo(journal);
                ClearChanges();
                return;
            }

            if (added.Count + modified.Count + deleted.Count == 0)
            {
                return;
            }

            var addedIds = added.Select(id => new ElementId(id)).ToList();
            var modifiedIds = modified.Select(id => new ElementId(id)).ToList();
            var deletedIds = deleted.Select(id => new ElementId(id)).ToList();
            ClearChanges();
            Application.RaiseDocumentChanged(this, addedIds, modifiedIds, deletedIds, new[] { transaction.GetName() });
        }

        private static void Undo(List<Action> journal)
        {
            for (var i = journal.Count - 1; i >= 0; i--)
            {
                journal[i]();
            }
        }

        private void ClearChanges()
        {
            added.Clear();
            modified.Clear();
            deleted.Clear();
        }

        internal void MarkClosed() => closed = true;

        public override string ToString() => Title;
    }

    public class ModelPath
    {
        internal ModelPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }
        /// <summary>
        /// This is a fixed value rather than the model's GUID that Revit reports for a cloud path,
        /// and GetProjectGUID below works the same way.
        /// </summary>
        public Guid GetModelGUID() => Guid.Empty;
        public Guid GetProjectGUID() => Guid.Empty;
        public override string ToString() => Path;
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    /// <summary>
    /// GetProjectPosition ignores the point passed to it, and the position it returns carries only
    /// Angle, whereas Revit also gives the east-west, north-south and elevation offsets of that
    /// point.
    /// </summary>
    public class ProjectLocation
    {
        internal ProjectLocation()
        {
        }

        /// <summary>The stand-in's project is not rotated: the angle to true north is 0.</summary>
        public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition();
    }

    public class ProjectPosition
    {
        public double Angle { get; set; }
    }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class SynchronizeWithCentralOptions
    {
        public bool SaveLocalAfter { get; set; }
    }
}
