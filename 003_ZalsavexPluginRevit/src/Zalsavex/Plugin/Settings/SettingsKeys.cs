/*
 * Names of settings sections and keys. Most constants use nameof, so each value equals its
 * identifier; for example, ApiEndpoint holds "ApiEndpoint".
 */
namespace Zalsavex.Plugin.Settings;

public static class SettingsKeys
{
  // Sections
  public const string Core = nameof(Core);
  public const string Revit = nameof(Revit);

  // Keys
  public const string ApiEndpoint = nameof(ApiEndpoint);
  public const string GrpcEndpoint = nameof(GrpcEndpoint);
  public const string GrpcWriteEndpoint = nameof(GrpcWriteEndpoint);
  public const string HiveEndpoint = nameof(HiveEndpoint);
  public const string InstallerReleasesRepositoryUrl = nameof(InstallerReleasesRepositoryUrl);
  public const string NotificationEndpoint = nameof(NotificationEndpoint);

  public const string Backend = nameof(Backend);
  public const string PublishRoomBoundaries = nameof(PublishRoomBoundaries);
  public const string NativeGeometryExport = nameof(NativeGeometryExport);
  /// <summary>
  /// BackendReview and BackendDesign hold literal strings instead of nameof, so renaming these
  /// constants does not change their values.
  /// </summary>
  public const string BackendReview = "Zalsavex1";
  public const string BackendDesign = "Zalsavex2";
}
