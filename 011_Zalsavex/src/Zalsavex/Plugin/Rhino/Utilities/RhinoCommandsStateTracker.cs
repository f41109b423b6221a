/*
 * Keeps static flags telling whether certain Rhino commands are currently running. It listens to
 * Rhino's BeginCommand and EndCommand events and maps each command's English name to a setter.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;

namespace Zalsavex.Plugin.Rhino.Utilities;

internal sealed class RhinoCommandsStateTracker
{
  /// <summary>
  /// Keys use the default case-sensitive comparer and must match CommandEnglishName exactly. For
  /// example, BeginCommand for SaveAs sets only InSaveAsCommand, not InSaveCommand.
  /// </summary>
  private static readonly Dictionary<string, Action<bool>> CommandActions = new()
  {
    { "ZalsavexPluginAddComment", value => InAddCommentCommand = value },
    { "BlockEdit", value => InBlockEditCommand = value },
    { "Insert", value => InInsertCommand = value },
    { "Save", value => InSaveCommand = value },
    { "SaveAs", value => InSaveAsCommand = value },
    { "Delete", value => InDeleteCommand = value },
    { "CopyToClipboard", value => InCopyToClipboardCommand = value },
  };
  
  public static bool InAddCommentCommand { get; private set; } = false;
  public static bool InBlockEditCommand { get; private set; } = false;
  public static bool InInsertCommand { get; private set; } = false;
  public static bool InSaveCommand { get; private set; } = false;
  public static bool InSaveAsCommand { get; private set; } = false;
  public static bool InDeleteCommand { get; private set; } = false;
  public static bool InCopyToClipboardCommand { get; private set; } = false;

  public static void SubscribeEvents()
  {
    // English names keep the lookup independent of Rhino's interface language.
    Command.BeginCommand += (_, args) => SwitchCommandState(args.CommandEnglishName, true);
    Command.EndCommand += (_, args) => SwitchCommandState(args.CommandEnglishName, false);
  }

  private static void SwitchCommandState(string commandName, bool state)
  {
    // Empty names and names not in the table are ignored, leaving every flag unchanged.
    if (string.IsNullOrEmpty(commandName))
    {
      return;
    }

    if (CommandActions.TryGetValue(commandName, out var action))
    {
      action(state);
    }
  }
}
