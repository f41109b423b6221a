namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A deletion sent or received as part of a changeset. DeletedObject, when known, is the object
/// that was removed (a sheet removes its image, drawing and title block entities too).
/// </summary>
public class DomainDeletedChangeObject : DomainObject
{
    public uint DeletedAlmetiaObjectType { get; set; }

    public DomainObject? DeletedObject { get; set; }
}
