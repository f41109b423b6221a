/*
 * Mirrors an access-blocked view model into a web page by building JavaScript call strings and
 * handing them to the injected executeJavaScript delegate, and routes click messages from the page
 * back to the view model's commands. Assigning Data moves the PropertyChanged subscription from
 * the old model to the new one and pushes every field at once; after that, each property change
 * pushes only its matching field. Dispose detaches the handler and drops the model, so later page
 * messages find no commands to run.
 */
using Almetia.Core.Serialization.Json;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Text;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using System;
using System.ComponentModel;

namespace Zalsavex.Plugin.UI.Views
{
    public class AccessBlockedView : IDisposable
    {
        /// <summary>
        /// Receives complete script text, such as a function call with a JSON argument; the class
        /// builds scripts but never runs them itself.
        /// </summary>
        private readonly Action<string> executeJavaScript;

        private AccessBlockedViewModel? viewModel = null;

        public AccessBlockedViewModel? Data
        {
            get => viewModel;
            set
            {
                // Reference check: assigning the same instance again skips the unsubscribe and
                // resubscribe and the full refresh, so the handler is never attached twice.
                if (viewModel == value)
                    return;

                if (viewModel is INotifyPropertyChanged currentNotify)
                    currentNotify.PropertyChanged -= OnViewModelPropertyChanged;

                viewModel = value;

                if (viewModel is INotifyPropertyChanged newNotify)
                    newNotify.PropertyChanged += OnViewModelPropertyChanged;

                // Also runs when value is null, which sends the empty or false form of every
                // script and clears the page.
                RefreshView();
            }
        }

        public AccessBlockedView(Action<string> executeJavaScript)
        {
            this.executeJavaScript = executeJavaScript;
        }

        public void Dispose()
        {
            if (viewModel is INotifyPropertyChanged notify)
                notify.PropertyChanged -= OnViewModelPropertyChanged;
            viewModel = null;

            GC.SuppressFinalize(this);
        }

        public void HandleWebMessage(dynamic message)
        {
            // Events with any name not listed below fall to the default case and are ignored, as
            // they are when there is no view model or the command is null.
            if (message == null) return;

            string eventType = (string)message.EventName;
            switch (eventType)
            {
                case "noodleSubscriptionNotValidCtaButtonClickedEvent":
                    viewModel?.CtaButtonClickedCommand?.ExecuteIfCan();
                    break;

                case "noodleSubscriptionNotValidHelpLinkClickedEvent":
                    viewModel?.HelpLinkClickedCommand?.ExecuteIfCan();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Pushes all six fields in a fixed order, one script per field; this is used after a model
        /// swap, when no single property change covers the whole page.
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

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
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
                default:
                    break;
            }
        }

        /// <summary>
        /// The lambdas are evaluated at call time, so the script reflects the viewModel value
        /// current when the setter runs, not when the delegate was created.
        /// </summary>
        private void ExecIf(Func<bool> predicate, Func<string> isTrue, Func<string> otherwise)
        {
            string script = predicate() ? isTrue() : otherwise();
            executeJavaScript(script);
        }

        private void SetAccessBlocked()
        {
            // A null view model or a false flag both send false, so the blocked state shows only
            // for an explicit true.
            executeJavaScript
            (
                viewModel?.IsAccessBlocked == true
                    ? "Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(true)"
                    : "Zalsavex.Noodle.SendSetSubscriptionNotValidEvent(false)"
            );
        }

        private void SetDescription()
        {
            // Description and Note test only for null, while Title, button label and help link
            // treat whitespace as missing; Title "  " sends the empty call, but Description "" is
            // serialized and sent as an argument.
            ExecIf(() => viewModel?.Description is null,
                   () => "Zalsavex.Noodle.SendSetSubscriptionNotValidDescriptionEvent()",
                   () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidDescriptionEvent({AlmetiaJsonSerializer.Serialize(viewModel?.Description)})");
        }

        private void SetTitle()
        {
            // The serializer output is pasted in as a script literal argument, so text with quotes
            // reaches the page as one string value.
            ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.Title),
                   () => "Zalsavex.Noodle.SendSetSubscriptionNotValidTitleEvent()",
                   () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidTitleEvent({AlmetiaJsonSerializer.Serialize(viewModel?.Title)})");
        }

        private void SetButtonLabel()
        {
            ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.CtaButtonLabel),
                   () => "Zalsavex.Noodle.SendSetSubscriptionNotValidButtonLabelEvent()",
                   () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidButtonLabelEvent({AlmetiaJsonSerializer.Serialize(viewModel?.CtaButtonLabel)})");
        }

        private void SetNoteText()
        {
            ExecIf(() => viewModel?.Note is null,
                   () => "Zalsavex.Noodle.SendSetSubscriptionNotValidNoteTextEvent()",
                   () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidNoteTextEvent({AlmetiaJsonSerializer.Serialize(viewModel?.Note)})");
        }

        private void SetHelpLinkText()
        {
            ExecIf(() => string.IsNullOrWhiteSpace(viewModel?.HelpLinkLabel),
                   () => "Zalsavex.Noodle.SendSetSubscriptionNotValidHelpLinkTextEvent()",
                   () => $"Zalsavex.Noodle.SendSetSubscriptionNotValidHelpLinkTextEvent({AlmetiaJsonSerializer.Serialize(viewModel?.HelpLinkLabel)})"
            );
        }
    }
}
