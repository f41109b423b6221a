/*
 * String ids of the panels the UI can show; None means no panel.
 */
namespace Zalsavex.Plugin.UI;

public static class NoodlePanelId
{
  public const string None = "none";
  public const string SignIn = "signIn";
  public const string Share = "share";
  public const string History = "history";
  public const string Comments = "comments";
  public const string Search = "search";
  public const string UpdateRequired = "updateRequired";
  public const string EditViewSheetSetsHelp = "editViewSheetSetsHelp";
  public const string Streaming = "streaming";

  /// <summary>
  /// AccessBlocked's value differs from its constant name, and renaming the constant leaves the
  /// string unchanged.
  /// </summary>
  public const string AccessBlocked = "subscriptionNotValid";
  public const string RevitEditModeBlocked = "revitEditModeBlocked";
}
