// Stand-in for Revit's UI API (RevitAPIUI): task dialogs (written to the console), themes and external events
// (raised, never run: the stand-in has no idle time). Written from the add-in's calls only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
        CommandLink1 = 1001,
        CommandLink2 = 1002,
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32,
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconWarning = 1,
        TaskDialogIconInformation = 3,
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
    }

    /// <summary>Writes the dialog to the console and answers with the default button.</summary>
    public class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId Id, string Text, string Description)> links = new();

        public TaskDialog(string title)
        {
            Title = title;
        }

        public string Title { get; set; }
        public string MainInstruction { get; set; } = string.Empty;
        public string MainContent { get; set; } = string.Empty;
        public string ExpandedContent { get; set; } = string.Empty;
        public TaskDialogIcon MainIcon { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public bool AllowCancellation { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => links.Add((id, mainContent, supportingContent));

        /// <summary>
        /// Revit shows a modal dialog and returns the button the user clicks. This stub prints the
        /// texts and answers at once with DefaultButton, or with the first of CommonButtons in
        /// FirstButton's order when DefaultButton is None, so Ok|Cancel gives Ok. MainIcon,
        /// AllowCancellation and TitleAutoPrefix have no effect.
        /// </summary>
        public TaskDialogResult Show()
        {
            var output = StandIn.RevitSession.Output;
            output.WriteLine($"[TaskDialog] {Title}");
            foreach (var text in new[] { MainInstruction, MainContent, ExpandedContent }.Where(t => !string.IsNullOrEmpty(t)))
            {
                output.WriteLine($"  {text}");
            }

            foreach (var link in links)
            {
                output.WriteLine($"  [{link.Id}] {link.Text}{(string.IsNullOrEmpty(link.Description) ? string.Empty : " - " + link.Description)}");
            }

            var answer = DefaultButton != TaskDialogResult.None ? DefaultButton : FirstButton();
            output.WriteLine($"  -> {answer}");
            return answer;
        }

        private TaskDialogResult FirstButton()
        {
            foreach (var (button, result) in new[]
            {
                (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok), (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                (TaskDialogCommonButtons.Close, TaskDialogResult.Close), (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel),
                (TaskDialogCommonButtons.No, TaskDialogResult.No), (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry),
            })
            {
                if (CommonButtons.HasFlag(button))
                {
                    return result;
                }
            }

            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }

    public enum UITheme
    {
        Light = 0,
        Dark = 1,
    }

    public enum ThemeType
    {
        UITheme = 0,
    }

    public static class UIThemeManager
    {
        public static UITheme CurrentTheme { get; set; } = UITheme.Light;
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
    }

    /// <summary>An event an add-in raises from any thread. The stand-in has no idle time: a raised event stays pending.</summary>
    public class ExternalEvent : IDisposable
    {
        private bool disposed;

        private ExternalEvent()
        {
        }

        public bool IsPending { get; private set; }

        /// <summary>
        /// The handler is only checked for null and is not kept. Revit calls its Execute at idle
        /// time after Raise, but here it never runs, so a raised event stays pending and every
        /// later Raise gives Pending.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) =>
            handler != null ? new ExternalEvent() : throw new Exceptions.ArgumentNullException(nameof(handler));

        public ExternalEventRequest Raise()
        {
            if (disposed)
            {
                return ExternalEventRequest.Denied;
            }

            if (IsPending)
            {
                return ExternalEventRequest.Pending;
            }

            IsPending = true;
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => disposed = true;
    }
}
