namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// One object of a changeset and what happened to it.
/// </summary>
public class DomainChange
{
    public DomainObject? Object { get; set; }

    public DomainChangeType ChangeType { get; set; }
}
