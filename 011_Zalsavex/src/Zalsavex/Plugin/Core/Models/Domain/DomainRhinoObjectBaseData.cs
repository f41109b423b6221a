namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// The Rhino object an object came from and the hash of its geometry and appearance, used to tell
/// whether it changed.
/// </summary>
public class DomainRhinoObjectBaseData
{
    public Guid RhinoObjectId { get; set; }

    public uint Hash { get; set; }
}
