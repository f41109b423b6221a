namespace Almetia.Core.Model
{
    /// <summary>
    /// Reads the source identity of an external object. The SourceProperties of the object win; the
    /// ExternalId and ExternalIdType it was created with fill in what they lack.
    /// </summary>
    public static class ExternalObjectExtensions
    {
        public static string GetSourceId(this IExternalObject external) =>
            external.SourceProperties?.SourceId ?? external.ExternalId;

        public static ExternalIdType GetSourceSystem(this IExternalObject external) =>
            external.SourceProperties?.SourceSystem ?? external.ExternalIdType;

        public static (string SourceId, ExternalIdType SourceSystem) GetSourceInfo(this IExternalObject external) =>
            (external.GetSourceId(), external.GetSourceSystem());
    }
}
