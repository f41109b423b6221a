using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.UI.States;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Import context carrying the target document, materials and redraw timestamp.
/// </summary>
internal sealed class RhinoImportContext : DesignAppImportContext
{
    /// <summary>
    /// Captures the model id once at construction, so later changes to the import state do not move
    /// this context to another model.
    /// </summary>
    public RhinoImportContext(ImportState importState)
    {
        ImportState = importState.ThrowIfNull(nameof(importState));
        HostModelId = importState.ModelId;
    }

    public ImportState ImportState { get; }

    public Guid HostModelId { get; }

    /// <summary>
    /// Target Rhino document.
    /// </summary>
    public RhinoDoc? Document { get; set; }

    /// <summary>
    /// Material cache.
    /// </summary>
    public MaterialCache? Materials { get; set; }

    /// <summary>
    /// Scale applied to imported coordinates.
    /// </summary>
    public double UnitScale { get; set; } = 1d;

    /// <summary>
    /// Timestamp of the last document redraw, kept here so redraws during one import can be spaced
    /// out; starts at zero.
    /// </summary>
    public long LastRedrawTimestamp { get; set; }
}
