/*
 * Mirrors an AccessBlockedViewModel into a web page and routes page clicks back to it. Each
 * view-model property becomes a JavaScript call that is passed to the injected executeJavaScript
 * delegate. Assigning Data moves the PropertyChanged subscription to the new model and pushes
 * every property. After that, each property change resends only its own call. Empty values produce
 * a call with no argument, while other values are serialized and passed as the argument.
 */
using System.ComponentModel;
using System.Dynamic;
using Almetia.Core.Serialization.Json;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.UI.Views;

public class AccessBlockedView : IDisposable
{
    private readonly Action<string> executeJavaScript;

    private AccessBlockedViewModel viewModel;
    public AccessBlockedViewModel Data
    {
        get => viewModel;
        set
        {
            // A reference-equal assignment returns early, so reassigning the same model neither
            // resubscribes nor pushes everything again.
            if (viewModel == value)
            {
                return;
            }

            // The old model is detached first, so its later changes can no longer reach the page
            // after it is replaced.
            if (viewModel is INotifyPropertyChanged oldViewModelNotifyPropertyChanged)
            {
                oldViewModelNotifyPropertyChanged.PropertyChanged -= OnViewModelPropertyChanged;
            }

            viewModel = value;

            if (viewModel is INotifyPropertyChanged viewModelNotifyPropertyChanged)
            {
                viewModelNotifyPropertyChanged.PropertyChanged += OnViewModelPropertyChanged;
            }

            // This also runs when the new value is null: every setter then sends its no-argument
            // form and the blocked flag as false.
            RefreshView();
        }
    }

    public AccessBlockedView(Action<string> executeJavaScript)
    {
        this.executeJavaScript = executeJavaScript;
    }

    public void Dispose()
    {
        if (viewModel is INotifyPropertyChanged oldViewModelNotifyPropertyChanged)
        {
            oldViewModelNotifyPropertyChanged.PropertyChanged -= OnViewModelPropertyChanged;
        }

        viewModel = null;

        GC.SuppressFinalize(this);
    }

    public void HandleWebMessage(dynamic message)
    {
        if (message == null)
        {
            return;
        }

        // Event names other than these two are ignored.
        switch (message.EventName)
        {
            case "noodleSubscriptionNotValidCtaButtonClickedEvent":
                // With no view model or no command, the click does nothing.
                viewModel?.CtaButtonClickedCommand?.ExecuteIfCan();
                break;

            case "noodleSubscriptionNotValidHelpLinkClickedEvent":
                viewModel?.HelpLinkClickedCommand?.ExecuteIfCan();
                break;
        }
    }

    /// <summary>
    /// The blocked flag is sent before the texts, in a fixed order, so a fresh model reaches the
    /// page as one complete set of calls.
    /// </summary>
    public void RefreshView()
    {
        SetAccessBlocked();
        SetTitle();
        SetDescription();
        SetButtonLabel();
        SetNoteText();
        SetHelpLinkText();
    }

    /// <summary>
    /// Property names not listed here are ignored. A change to Description or Note reserializes the
    /// whole array, not just the changed entry.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AccessBlockedViewModel.IsAccessBlocked):
                SetAccessBlocked();
                break;
            case nameof(AccessBlockedViewModel.Title):
                SetTitle();
                break;
            case nameof(AccessBlockedViewModel.Description):
                SetDescription();
                break;
            case nameof(AccessBlockedViewModel.CtaButtonLabel):
                SetButtonLabel();
                break;
            case nameof(AccessBlockedViewModel.Note):
                SetNoteText();
                break;
            case nameof(AccessBlockedViewModel.HelpLinkLabel):
                SetHelpLinkText();
                break;
        }
    }

    /// <summary>
    /// The branches are lambdas, so only the chosen one runs, and serialization is skipped whenever
    /// the empty form is picked.
    /// </summary>
    private void ExecIf(Func<bool> predicate, Func<string> isTrue, Func<string> otherwise)
    {
        executeJavaScript(predicate()
            ? isTrue()
            : otherwise());
    }

    private void SetAccessBlocked()
    {
        // A missing view model counts as not blocked.
        executeJavaScript(viewModel?.IsAccessBlocked ?? false
            ? $"Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(true)"
            : $"Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(false)");
    }

    private void SetTitle()
    {
        // A whitespace-only title such as "  " is treated like null and sends the empty call.
        ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.Title),
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidTitleEvent()",
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidTitleEvent({AlmetiaJsonSerializer.Serialize<string>(viewModel?.Title)})");
    }

    private void SetDescription()
    {
        // Only null counts as empty here, so an empty TextEntity array is still serialized. String
        // properties differ, since whitespace also counts as empty for them.
        ExecIf(() => viewModel?.Description is null,
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidDescriptionEvent()",
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidDescriptionEvent({AlmetiaJsonSerializer.Serialize<TextEntity[]>(viewModel?.Description)})");
    }

    private void SetButtonLabel()
    {
        ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.CtaButtonLabel),
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidButtonLabelEvent()",
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidButtonLabelEvent({AlmetiaJsonSerializer.Serialize<string>(viewModel?.CtaButtonLabel)})");
    }

    private void SetNoteText()
    {
        ExecIf(() => viewModel?.Note is null,
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidNoteTextEvent()",
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidNoteTextEvent({AlmetiaJsonSerializer.Serialize<TextEntity[]>(viewModel?.Note)})");
    }

    private void SetHelpLinkText()
    {
        ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.HelpLinkLabel),
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidHelpLinkTextEvent()",
               () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidHelpLinkTextEvent({AlmetiaJsonSerializer.Serialize<string>(viewModel?.HelpLinkLabel)})");
    }
}
