using Autodesk.Revit.DB;

using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.UI.States;

namespace Zalsavex.Plugin.Revit.Import;

/// <summary>Shared state for one pass over the importer pipeline.
/// <see cref="Document"/> and <see cref="Materials"/> are set once they are available.</summary>
internal sealed class RevitImportContext : DesignAppImportContext
{
    public RevitImportContext(ImportState importState)
    {
        ImportState = importState.ThrowIfNull(nameof(importState));
        // Copied once at construction, so it keeps the state's model id from then on.
        HostModelId = importState.ModelId;
    }

    public ImportState ImportState { get; }

    public Guid HostModelId { get; }

    /// <summary>
    /// Null until the pipeline assigns it; readers must check before use.
    /// </summary>
    public Document? Document { get; set; }

    public MaterialCache? Materials { get; set; }
}
