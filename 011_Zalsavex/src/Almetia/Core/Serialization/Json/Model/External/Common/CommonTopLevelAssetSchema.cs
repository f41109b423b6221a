/*
 * Two string fields, each initialized to an empty string so a new instance never starts out
 * holding null.
 */
namespace Almetia.Core.Serialization.Json.Model.External.Common;

public sealed class CommonTopLevelAssetSchema
{
    public string DocumentId
    {
        get;
        set;
    } = string.Empty;

    public string Fingerprint
    {
        get;
        set;
    } = string.Empty;
}
