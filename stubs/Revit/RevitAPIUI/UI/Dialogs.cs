// Stand-in for Revit's UI API (RevitAPIUI): task dialogs (written to the console), themes and external events
// (handlers run at the next idle). Written from the add-in's calls only.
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
        CommandLink3 = 1003,
        CommandLink4 = 1004,
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32,
    }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone = 0,
        TaskDialogIconWarning = 1,
        TaskDialogIconError = 2,
        TaskDialogIconInformation = 3,
        TaskDialogIconShield = 4,
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001,
        CommandLink2 = 1002,
        CommandLink3 = 1003,
        CommandLink4 = 1004,
    }

    /// <summary>Writes the dialog to the console and answers with the host's queued answer, else the default button.</summary>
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

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => AddCommandLink(id, mainContent, string.Empty);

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

            var answer = StandIn.RevitSession.TakeTaskDialogAnswer() ?? (DefaultButton != TaskDialogResult.None ? DefaultButton : FirstButton());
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

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }

    public enum UITheme
    {
        Light = 0,
        Dark = 1,
    }

    public enum ThemeType
    {
        UITheme = 0,
        CanvasTheme = 1,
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
        TimedOut = 3,
    }

    /// <summary>An event an add-in raises from any thread; its handler runs on the next idle of the host.</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler handler;
        private bool disposed;

        private ExternalEvent(IExternalEventHandler handler)
        {
            this.handler = handler;
        }

        public bool IsPending { get; private set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler ?? throw new Exceptions.ArgumentNullException(nameof(handler)));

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
            StandIn.RevitSession.Enqueue(this);
            return ExternalEventRequest.Accepted;
        }

        internal void Run(UIApplication application)
        {
            IsPending = false;
            if (!disposed)
            {
                handler.Execute(application);
            }
        }

        public void Dispose() => disposed = true;
    }
}
