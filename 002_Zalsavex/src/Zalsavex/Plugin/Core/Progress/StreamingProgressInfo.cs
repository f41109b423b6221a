/*
 * Collects counters and flags for one streaming run and turns them into a styled result message.
 * CreateStreamResultMessage picks one outcome in priority order (objects published, sheets
 * published, representations failed, nothing published) and builds spans with
 * NoodleFormattedTextBuilder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.UI.Text;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Progress
{
  public class StreamingProgressInfo
  {
    private static readonly char[] separator = [';'];

    /// <summary>
    /// Applied only to the asset and project name spans.
    /// </summary>
    private static readonly StyleProps nameStyle = new StyleProps()
    {
      Color = "primary",
      FontWeight = "medium"
    };

    public int ConvertObjectsCount { get; set; }
    public int ConversionsCount { get; set; }
    public int PublishObjectsCount { get; set; }
    public int ConvertSheetsCount { get; set; }
    public int PublishSheetsCount { get; set; }
    public int WarningConversionCount { get; set; }
    public int FailedToConvertCount { get; set; } = 0;
    public int FailedToConvertSheetsCount { get; set; } = 0;
    public int FailedToPublishSheetsCount { get; set; } = 0;
    public int RepresentationsCount { get; set; } = 0;
    public int ChangesetsCount { get; set; } = 0;
    public bool PublishedObjects { get; set; }
    public bool PublishedSheets { get; set; }
    public bool PublishedRepresentations { get; set; }
    public bool PublishingSheets { get; set; }
    public bool Canceled { get; set; }

    /// <summary>
    /// Returns every counter to 0 and every flag to false, matching a new instance.
    /// </summary>
    public void Reset()
    {
      ConversionsCount = 0;
      ConvertObjectsCount = 0;
      PublishObjectsCount = 0;
      ConvertSheetsCount = 0;
      PublishSheetsCount = 0;
      WarningConversionCount = 0;
      FailedToConvertCount = 0;
      FailedToConvertSheetsCount = 0;
      FailedToPublishSheetsCount = 0;
      RepresentationsCount = 0;
      ChangesetsCount = 0;
      PublishedObjects = false;
      PublishedSheets = false;
      PublishedRepresentations = false;
      PublishingSheets = false;
      Canceled = false;
    }

    /// <summary>
    /// Null names become empty strings before formatting; only one branch runs, and each later
    /// branch applies only when no earlier one matched.
    /// </summary>
    public IEnumerable<TextEntity> CreateStreamResultMessage(string assetName, string projectName)
    {
      assetName ??= string.Empty;
      projectName ??= "";
      var text = new NoodleFormattedTextBuilder();

      // Local time feeds the time-ago span, or the {3} slot of an unsplit template.
      var date = System.DateTime.Now;

      if (PublishedObjects)
      {
        FormatPublishText(UIStrings.StreamingProgress_PublishingSuccessed, PublishObjectsCount, assetName,
          projectName, text, date);

        // In the objects-success branch, PublishSheetsCount of sheets that were not published is
        // rendered with the sheets-failed template.
        if (!PublishedSheets && PublishSheetsCount > 0)
        {
          text.AddSpan(". ", null);
          text.AddSpan(string.Format(UIStrings.StreamingProgress_PublishingSheetsFailed, PublishSheetsCount), null);
        }
      }
      else if (PublishedSheets)
      {
        FormatPublishText(UIStrings.StreamingProgress_PublishingSheetsSuccessed, PublishSheetsCount, assetName,
          projectName, text, date);

        // Objects were not published here, so a nonzero PublishObjectsCount is reported as failed
        // after the sheets success.
        if (PublishObjectsCount > 0)
        {
          text.AddSpan(". ", null);
          text.AddSpan(string.Format(UIStrings.StreamingProgress_PublishingFailed, PublishObjectsCount), null);
        }
      }
      else if (!PublishedRepresentations && RepresentationsCount > 0)
      {
        // Neither publish flag is set; unpublished representations are reported, and the object
        // and sheet failures below are not.
        text.AddSpan(string.Format(UIStrings.StreamingProgress_PublishingRepresentationsFailed, RepresentationsCount),
          null);
      }
      else if (!PublishedObjects && !PublishedSheets)
      {
        // With both counts zero no span is added and the message is empty.
        if (PublishObjectsCount > 0)
        {
          text.AddSpan(string.Format(UIStrings.StreamingProgress_PublishingFailed, PublishObjectsCount), null);
        }

        // The separator appears only when both failure parts do, e.g. 3 objects and 2 sheets give
        // objects-failed, ". ", sheets-failed.
        if (PublishSheetsCount > 0 && PublishObjectsCount > 0)
        {
          text.AddSpan(". ", null);
        }

        if (PublishSheetsCount > 0)
        {
          text.AddSpan(string.Format(UIStrings.StreamingProgress_PublishingSheetsFailed, PublishSheetsCount), null);
        }
      }

      return text.Entities;
    }

    private static void FormatPublishText(string template, int count, string assetName, string projectName,
      NoodleFormattedTextBuilder progressText, System.DateTime date)
    {
      // Empty pieces are dropped, so only a template that splits into exactly two non-empty parts
      // gets the styled layout.
      var parts = template.Split(separator, StringSplitOptions.RemoveEmptyEntries).ToArray();

      if (parts.Length != 2)
      {
        // Any other split formats the whole template with count, asset, project and date as {0} to
        // {3}.
        progressText.AddSpan(string.Format(template, count, assetName, projectName, date), null);
      }
      else
      {
        // Count fills parts[0], followed by the styled asset name, parts[1], the styled project
        // name, a space and a time-ago span.
        progressText.AddSpan(string.Format(parts[0], count), null);
        progressText.AddSpan(assetName, nameStyle);
        progressText.AddSpan(parts[1], null);
        progressText.AddSpan(projectName, nameStyle);
        progressText.AddSpan(" ", null);
        progressText.AddTimeAgo(date);
      }
    }
  }
}
