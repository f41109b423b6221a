namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// An annotation symbol that refers to a view.
/// </summary>
public class DomainViewAnnotationSymbol : DomainObject
{
    public Guid? ViewReferenceId { get; set; }
}
