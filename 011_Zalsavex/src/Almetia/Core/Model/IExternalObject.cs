/*
 * Exposes a read-only id and id kind that tie an object to an outside system.
 */
namespace Almetia.Core.Model
{
    public interface IExternalObject : IReferable, IAlmetiaObject
    {
        string ExternalId { get; }
        ExternalIdType ExternalIdType { get; }
    }
}
