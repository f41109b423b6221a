using Almetia.Core.Serialization.Json.Serializer;

namespace Almetia.Core.Model.External.Schema
{
    /// <summary>
    /// Add needed metadata to serialized view files.
    /// </summary>
    public interface IRevitViewMetadataSchema :
        IExternalSchema
    {
    }
}
