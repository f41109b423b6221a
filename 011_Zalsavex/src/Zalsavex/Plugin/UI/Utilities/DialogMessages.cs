using System.Linq;
using Zalsavex.Plugin.Core.Authentication;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.UI.Utilities;

/// <summary>
/// The formatted content of the plug-in's message boxes, one method per kind of dialog.
/// </summary>
public static class DialogMessages
{
    private static readonly StyleProps EmphasisStyle = new() { FontWeight = "bold" };
    private static readonly StyleProps SupplementaryStyle = new() { Color = "supplementary" };

    /// <summary>
    /// A plain message as one block.
    /// </summary>
    public static TextEntity[] CommonDialog(string message)
    {
        var builder = new NoodleFormattedTextBuilder();
        builder.AddDiv(message);
        return builder.Entities.ToArray();
    }

    /// <summary>
    /// Asks whether to overwrite an asset that someone else changed, naming who and when when the
    /// exception knows it.
    /// </summary>
    public static TextEntity[] StreamConflict(AssetValidationException exception)
    {
        var builder = new NoodleFormattedTextBuilder();
        builder.AddDiv(UIStrings.UserMessage_ReplaceExistingAsset);
        if (!string.IsNullOrWhiteSpace(exception?.UserDisplayName) || exception?.Timestamp is not null)
        {
            var details = builder.AddDiv(SupplementaryStyle);
            if (!string.IsNullOrWhiteSpace(exception.UserDisplayName))
            {
                details.AddSpan(exception.UserDisplayName, EmphasisStyle);
            }

            if (exception.Timestamp is { } timestamp)
            {
                details.AddTimeAgo(timestamp);
            }
        }

        return builder.Entities.ToArray();
    }

    public static TextEntity[] SignInFailureMessage(SignInFailureKind kind)
    {
        return CommonDialog(kind == SignInFailureKind.SessionExpired
            ? UIStrings.UserMessage_SignInFailed_SessionExpired
            : UIStrings.UserMessage_SignInFailed_Connection);
    }

    public static TextEntity[] CommitFailureMessage()
    {
        return CommonDialog(UIStrings.UserMessage_ChangesCommitFailed);
    }

    /// <summary>
    /// The legacy notice followed by the sheet set's name in bold.
    /// </summary>
    public static TextEntity[] LegacySheetSetSelected(string sheetSetName)
    {
        var builder = new NoodleFormattedTextBuilder();
        builder.AddDiv(UIStrings.LegacySheetSetSelected_Body);
        builder.AddDiv(sheetSetName, EmphasisStyle);
        return builder.Entities.ToArray();
    }

    public static TextEntity[] UpdatePluginInstaller()
    {
        return CommonDialog(UIStrings.UpdatePluginInstaller_Content);
    }

    public static TextEntity[] DownloadLatestReleasePluginInstaller()
    {
        return CommonDialog(UIStrings.DownloadLatestReleasePluginInstaller_Content);
    }
}
