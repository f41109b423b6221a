/*
 * Holds mutable per-document state: the current and pending RevitMainDocumentNode sessions and the
 * set of element ids marked as modified.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Models
{
    internal class ModelData
    {
        public RevitMainDocumentNode? StreamSession { get; set; }

        public RevitMainDocumentNode? PendingStreamSession { get; set; } = null;

        public HashSet<ElementId> ModifiedElements { get; } = new();
    }
}
