using System;

namespace Zalsavex.Plugin.Revit.Api;

/// <summary>
/// Where callers find the add-in's automation API once the add-in has started.
/// </summary>
public static class ZalsavexApiAccessor
{
  private static IZalsavexAutomationApi? api;

  public static bool IsInitialized => api != null;

  /// <summary>The add-in's API; throws while the add-in has not started.</summary>
  public static IZalsavexAutomationApi Api =>
    api ?? throw new InvalidOperationException("The Zalsavex add-in has not started, so its automation API is not available.");

  public static void Initialize(IZalsavexAutomationApi automationApi)
  {
    api = automationApi ?? throw new ArgumentNullException(nameof(automationApi));
  }
}
