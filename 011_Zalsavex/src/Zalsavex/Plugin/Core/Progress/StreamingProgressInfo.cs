/*
 * Accumulates counters and flags while a streaming run progresses and, once it ends, turns them
 * into a StreamResult. That result carries a status and styled text describing what was published
 * or failed. Callers set the public properties during the run, and Reset returns every counter to
 * zero and every flag to false for the next run. CreateStreamResult checks Error first, then picks
 * a single branch based on what was published. For a success, FormatPublishText builds the text
 * from a localized template that can be split on a semicolon, inserting styled asset and project
 * names and a relative time.
 */
using System;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Progress
{
    public class StreamingProgressInfo
    {
        /// <summary>
        /// Splits success templates in two: text before the semicolon precedes the asset name, and
        /// text after it sits between the asset and project names.
        /// </summary>
        private static readonly char[] separator = new[] { ';' };

        public int ConvertObjectsCount { get; set; }
        public int ConversionsCount { get; set; }
        public int PublishObjectsCount { get; set; }
        public int ConvertSheetsCount { get; set; }
        public int PublishSheetsCount { get; set; }
        public int WarningConversionCount { get; set; }
        public int FailedToConvertCount { get; set; }
        public int FailedToConvertSheetsCount { get; set; }
        public int FailedToPublishSheetsCount { get; set; }
        public int RepresentationsCount { get; set; }
        public int ChangesetsCount { get; set; }

        public bool PublishedObjects { get; set; }
        public bool PublishedSheets { get; set; }
        public bool PublishedRepresentations { get; set; }
        public bool PublishingSheets { get; set; }
        public bool Canceled { get; set; }
        public bool Error { get; set; }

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
            Error = false;
        }

        public StreamResult CreateStreamResult(string? assetName, string? projectName)
        {
            // Null names become empty strings so the span builder and string.Format never receive
            // null.
            assetName ??= string.Empty;
            projectName ??= "";

            var progressText = new NoodleFormattedTextBuilder();
            // Local time when the result is built, rendered as a relative time after the project
            // name in success text.
            var date = DateTime.Now;
            // Stays None when no branch sets a status, for example when nothing was published and
            // all counts are zero.
            var status = StreamResultStatus.None;

            // Error takes precedence over every other flag: the result is Failed with only the
            // connection error text, even if objects or sheets were published.
            if (Error)
            {
                progressText.AddSpan(UIStrings.StreamingProgress_ConnectionError);
                return new StreamResult(StreamResultStatus.Failed, progressText.Entities);
            }

            // Object success takes precedence over sheet success. If both flags are set, only the
            // object success text is produced.
            if (PublishedObjects)
            {
                status = StreamResultStatus.Succeeded;
                FormatPublishText(
                    UIStrings.StreamingProgress_PublishingSuccessed,
                    PublishObjectsCount,
                    assetName,
                    projectName,
                    progressText,
                    date);

                // After a successful object publish, a nonzero sheet count of sheets that were not
                // published is reported with the sheets-failed text.
                if (!PublishedSheets && PublishSheetsCount > 0)
                {
                    progressText.AddSpan(". ");
                    progressText.AddSpan(string.Format(
                        UIStrings.StreamingProgress_PublishingSheetsFailed,
                        PublishSheetsCount));
                }
            }
            else if (PublishedSheets)
            {
                status = StreamResultStatus.Succeeded;
                FormatPublishText(
                    UIStrings.StreamingProgress_PublishingSheetsSuccessed,
                    PublishSheetsCount,
                    assetName,
                    projectName,
                    progressText,
                    date);

                // In this branch objects were not published, so a nonzero PublishObjectsCount is
                // appended as a failure after the sheet success text.
                if (PublishObjectsCount > 0)
                {
                    progressText.AddSpan(". ");
                    progressText.AddSpan(string.Format(
                        UIStrings.StreamingProgress_PublishingFailed,
                        PublishObjectsCount));
                }
            }
            else if (!PublishedRepresentations && RepresentationsCount > 0)
            {
                // Reached only when neither objects nor sheets were published and a nonzero
                // representation count was not published. The object and sheet failure texts are
                // then left out.
                status = StreamResultStatus.Failed;
                progressText.AddSpan(string.Format(
                    UIStrings.StreamingProgress_PublishingRepresentationsFailed,
                    RepresentationsCount));
            }
            else if (!PublishedObjects && !PublishedSheets)
            {
                // For example, 5 objects and 2 sheets give Failed with both failure texts joined
                // by ". ". Zero counts leave the status None and the text empty.
                if (PublishObjectsCount > 0 || PublishSheetsCount > 0)
                {
                    status = StreamResultStatus.Failed;
                }

                if (PublishObjectsCount > 0)
                {
                    progressText.AddSpan(string.Format(
                        UIStrings.StreamingProgress_PublishingFailed,
                        PublishObjectsCount));
                }
                if (PublishSheetsCount > 0 && PublishObjectsCount > 0)
                {
                    progressText.AddSpan(". ");
                }
                if (PublishSheetsCount > 0)
                {
                    progressText.AddSpan(string.Format(
                        UIStrings.StreamingProgress_PublishingSheetsFailed,
                        PublishSheetsCount));
                }
            }

            return new StreamResult(status, progressText.Entities);
        }

        private static void FormatPublishText(
            string template,
            int count,
            string assetName,
            string projectName,
            NoodleFormattedTextBuilder progressText,
            DateTime date)
        {
            // RemoveEmptyEntries drops empty pieces, so a template with no semicolon, or with one
            // at either end, yields fewer than two parts and takes the single-span path.
            var parts = template.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length != 2)
            {
                // In the fallback path the whole template receives count, asset name, project name
                // and date as arguments 0 to 3.
                progressText.AddSpan(string.Format(template, count, assetName, projectName, date));
                return;
            }

            // The first part gets count as {0} and, when count is below 1, the no-changes text as
            // {1}. For example, count 0 inserts that text, while count 4 inserts an empty string.
            progressText.AddSpan(string.Format(
                parts[0],
                count,
                count < 1 ? UIStrings.StreamingProgress_PublishingNoChangesDetected : string.Empty));
            // The asset and project names use nameStyle, and the second template part is added
            // without any format arguments.
            progressText.AddSpan(assetName, nameStyle);
            progressText.AddSpan(parts[1]);
            progressText.AddSpan(projectName, nameStyle);
            progressText.AddSpan(" ");
            progressText.AddTimeAgo(date);
        }

        /// <summary>
        /// Shared style for the asset and project name spans: primary color at medium weight.
        /// </summary>
        private static readonly StyleProps nameStyle = new()
        {
            Color = "primary",
            FontWeight = "medium"
        };
    }
}
