/*
 * Lists artifact kinds with implicit values; Unknown is 0 and so the default.
 */
namespace Almetia.Core.Model
{
    public enum ArtifactType
    {
        Unknown,
        Thumbnail,
        DataOnly,
        BoundingBox,
        Telemetry,
        DetailLevels,
		PdfManifest,
		PdfBundle
	}
}
