using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Rhino.Extensions;
using Rhino;
using Rhino.ApplicationSettings;
using System;

namespace Zalsavex.Plugin.Rhino.Utilities;

/// <summary>
/// Keeps the last known theme and sends UIThemeChangedMessage only when the panel background
/// switches between light and dark.
/// </summary>
public class RhinoAppearanceTracker : IDisposable
{
  public bool RunningInLightMode { get; private set; }

  public RhinoAppearanceTracker()
  {
    RunningInLightMode = IsRunningInLightMode();

    RhinoApp.Initialized += OnDetectThemeChange;
    RhinoApp.AppSettingsChanged += OnDetectThemeChange;
  }
  public void Dispose()
  {
    RhinoApp.Initialized -= OnDetectThemeChange;
    RhinoApp.AppSettingsChanged -= OnDetectThemeChange;

    GC.SuppressFinalize(this);
  }

  private void OnDetectThemeChange(object sender, EventArgs e)
  {
    if (RhinoApp.IsClosing || RhinoApp.IsExiting)
    {
      // It can happen that AppSettingsChanged event is triggered just before Rhino closes and NoodleView is disposed.
      // In this case, the theme change should not be applied as it can cause WebView2 exception.
      return;
    }

    // The value is true for a light background, despite the variable name.
    var isDark = IsRunningInLightMode();

    if (isDark != RunningInLightMode)
    {
      RunningInLightMode = isDark;

      Messenger.Send(new UIThemeChangedMessage(RunningInLightMode));
    }
  }

  private static bool IsRunningInLightMode()
  {
    return AppearanceSettings.GetPaintColor(PaintColor.PanelBackground).IsLightColor();
  }
}
