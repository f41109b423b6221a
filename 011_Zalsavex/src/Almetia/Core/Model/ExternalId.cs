namespace Almetia.Core.Model
{
    /// <summary>
    /// The identity of an object in its source system: the id string together with the system it
    /// belongs to. Two values are equal when both parts are equal, so it can key a dictionary.
    /// </summary>
    public readonly record struct ExternalId(string Id, ExternalIdType IdType);
}
