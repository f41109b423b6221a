using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Revit.Api;

/// <summary>
/// The automation API that scripts and other add-ins call inside Revit: sign-in and publishing.
/// The add-in implements it and hands its instance to <see cref="ZalsavexApiAccessor"/> at start-up.
/// </summary>
public interface IZalsavexAutomationApi
{
  bool IsUserAuthenticated();

  bool Login(string username, string password);

  ZalsavexPublishResult Publish(ZalsavexPublishOptions options, CancellationToken cancellationToken = default);

  Task<ZalsavexPublishResult> PublishAsync(ZalsavexPublishOptions options, CancellationToken cancellationToken = default);
}
