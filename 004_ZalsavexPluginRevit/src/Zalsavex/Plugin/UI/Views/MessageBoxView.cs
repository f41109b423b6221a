/*
 * Hosts a message-box web page inside a WebView2 control and keeps it in step with a
 * MessageBoxViewModel. Each view-model property is pushed to the page as a JavaScript call through
 * the WebViewHost. All properties are sent together in RefreshView, or one at a time when
 * PropertyChanged fires. Messages posted back by the page run the view model's commands and resize
 * the hosting control. When the page reports it has mounted, the view marks the app as loaded,
 * resends the whole state and then runs WepAppLoadedAction.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.WebView;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace Zalsavex.Plugin.UI.Views
{
    public class MessageBoxView : IDisposable
    {
        /// <summary>
        /// Initial size handed to the WebViewHost; the height is later replaced whenever the page
        /// reports a bodyHeightChanged message.
        /// </summary>
        public static readonly System.Drawing.Size Size = new(520, 240);

        private readonly WebViewHost webViewHost;

        /// <summary>
        /// Used only for Content and Buttons: property names go out in camelCase and null
        /// properties are left out of the JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        private MessageBoxViewModel viewModel;

        public MessageBoxView(MessageBoxViewModel viewModel, WebAppUriProvider uriProvider, WebView2EnvironmentProvider environmentProvider, ILogger<MessageBoxView> logger)
        {
            this.viewModel = viewModel;
            // The constructor subscribes but does not push any state; the full state is first sent
            // by RefreshView, from the DataContext setter or the page's mount message.
            viewModel.PropertyChanged += OnViewModelPropertyChanged;

            webViewHost = new WebViewHost(uriProvider.MessageBox(), Size, environmentProvider, logger, false);

            // The dev-tools message is shared by several web apps, so it is acted on only when it
            // targets the message box.
            Messenger.Register<OpenWebViewDevToolsMessage>(this, m =>
            {
                if (m.App == Core.Enums.UIWebApp.MessageBox)
                {
                    webViewHost.ShowDevTools();
                }
            });
            webViewHost.WebMessageReceived += OnWebMessageReceived;
        }

        public MessageBoxViewModel DataContext
        {
            get => viewModel;
            // Moves the PropertyChanged subscription from the old view model to the new one, then
            // resends everything. A null value is allowed; the Set methods then send their
            // defaults.
            set
            {
                if (viewModel != null)
                    viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel = value;
                if (viewModel != null)
                    viewModel.PropertyChanged += OnViewModelPropertyChanged;
                RefreshView();
            }
        }

        public Control Content => webViewHost.Content;

        public bool WebAppLoaded { get; private set; }

        public Action? WepAppLoadedAction { get; set; }

        public void Dispose()
        {
            // Detaches the handler and drops the reference, so later view-model changes no longer
            // reach the page.
            if (viewModel is not null)
            {
                viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                viewModel = null;
            }
            GC.SuppressFinalize(this);
        }

        public void NotifyHostAttached()
        {
            webViewHost.NotifyHostAttached();
        }

        public void SetMemoryUsageActive(bool isActive)
        {
            webViewHost.SetMemoryUsageActive(isActive);
        }

        public void FocusBrowser()
        {
            var browserHandle = webViewHost.BrowserHandle;
            // A zero handle means the browser window does not exist yet, so focusing is skipped.
            if (browserHandle != IntPtr.Zero)
            {
                NativeMethods.SetFocus(browserHandle);
            }
        }

        public void FocusInputIfEnabled()
        {
            if (DataContext?.IsEnableInput != true)
            {
                return;
            }
            // The script focuses the Mantine input, or else the first input, and selects its text.
            // If no input is found yet, it tries once more on the next animation frame.
            webViewHost.ExecuteAsync("(function(){function focusInput(){var el=document.querySelector('.mantine-Input-input')||document.querySelector('input');if(!el){return false;}el.focus();el.select();return true;}if(!focusInput()){requestAnimationFrame(function(){focusInput();});}})();");
        }

        private void TryAcceptPrimaryButton()
        {
            // The Enter key accepts the first primary button that is not disabled. If there is
            // none, nothing happens.
            var primaryButton = DataContext?.Buttons?.FirstOrDefault(b => b.Variant == "primary" && !b.Disabled);
            if (primaryButton != null)
            {
                DataContext?.ButtonClicked?.ExecuteIfCan(primaryButton.Id);
            }
        }

        private void RefreshView()
        {
            // Focus is set last, after the input has been enabled and filled, so the focused field
            // already holds its value.
            SetTheme();
            SetFill();
            SetShowCloseButton();
            SetTitle();
            SetSubtitle();
            SetContent();
            SetInputEnabled();
            SetInputValue();
            SetButtons();
            FocusBrowser();
            FocusInputIfEnabled();
        }

        private void SetTheme()
        {
            // With no DataContext, the boolean settings fall back to true, as they do in the other
            // boolean setters.
            webViewHost.ExecuteAsync((DataContext?.IsLightTheme ?? true) ? "Zalsavex.SetTheme(true)" : "Zalsavex.SetTheme(false)");
        }

        private void SetFill()
        {
            webViewHost.ExecuteAsync((DataContext?.IsFill ?? true) ? "Zalsavex.MessageBox.SendSetFillEvent(true)" : "Zalsavex.MessageBox.SendSetFillEvent(false)");
        }

        private void SetShowCloseButton()
        {
            webViewHost.ExecuteAsync((DataContext?.IsShowCloseButton ?? true) ? "Zalsavex.MessageBox.SendSetShowCloseButtonEvent(true)" : "Zalsavex.MessageBox.SendSetShowCloseButtonEvent(false)");
        }

        private void SetTitle()
        {
            webViewHost.ExecuteAsync($"Zalsavex.MessageBox.SendSetTitleEvent({JsonSerializer.Serialize(DataContext?.Title ?? string.Empty)})");
        }

        private void SetSubtitle()
        {
            webViewHost.ExecuteAsync($"Zalsavex.MessageBox.SendSetSubTitleEvent({JsonSerializer.Serialize(DataContext?.SubTitle ?? string.Empty)})");
        }

        private void SetContent()
        {
            // A missing Content object is passed as the JavaScript value undefined instead of a
            // serialized null.
            var content = DataContext?.Content == null ? "undefined" : JsonSerializer.Serialize(DataContext.Content, JsonOptions);
            webViewHost.ExecuteAsync($"Zalsavex.MessageBox.SendSetContentEvent({content})");
        }

        private void SetInputEnabled()
        {
            webViewHost.ExecuteAsync((DataContext?.IsEnableInput ?? true) ? "Zalsavex.MessageBox.SendSetEnableInputEvent(true)" : "Zalsavex.MessageBox.SendSetEnableInputEvent(false)");
        }

        private void SetInputValue()
        {
            webViewHost.ExecuteAsync($"Zalsavex.MessageBox.SendSetInputValueEvent({JsonSerializer.Serialize(DataContext?.InputValue ?? string.Empty)})");
        }

        private void SetButtons()
        {
            // Missing buttons are sent as an empty array, so the page always receives a list.
            var buttons = DataContext?.Buttons == null ? "[]" : JsonSerializer.Serialize(DataContext.Buttons, JsonOptions);
            webViewHost.ExecuteAsync($"Zalsavex.MessageBox.SendSetButtonsEvent({buttons})");
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each property change resends only its own value; property names not listed here are
            // ignored.
            switch (e.PropertyName)
            {
                case nameof(MessageBoxViewModel.IsFill):
                    SetFill();
                    break;
                case nameof(MessageBoxViewModel.IsLightTheme):
                    SetTheme();
                    break;
                case nameof(MessageBoxViewModel.IsShowCloseButton):
                    SetShowCloseButton();
                    break;
                case nameof(MessageBoxViewModel.Title):
                    SetTitle();
                    break;
                case nameof(MessageBoxViewModel.SubTitle):
                    SetSubtitle();
                    break;
                case nameof(MessageBoxViewModel.Content):
                    SetContent();
                    break;
                case nameof(MessageBoxViewModel.IsEnableInput):
                    SetInputEnabled();
                    // Enabling the input also moves focus to it; when the input is disabled,
                    // FocusInputIfEnabled returns without running script.
                    FocusBrowser();
                    FocusInputIfEnabled();
                    break;
                case nameof(MessageBoxViewModel.InputValue):
                    SetInputValue();
                    break;
                case nameof(MessageBoxViewModel.Buttons):
                    SetButtons();
                    break;
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // ConvertWebMessage gives a dynamic object, or null for a message it cannot use, which
            // is dropped.
            var data = WebViewHost.ConvertWebMessage(e);
            if (data == null)
                return;
            switch (data.EventName as string)
            {
                case "pluginAppMountedEvent":
                    WebAppLoaded = true;
                    RefreshView();
                    // Runs after the state has been replayed, so the callback sees a populated
                    // page.
                    WepAppLoadedAction?.Invoke();
                    break;

                case "messageBoxCloseEvent":
                    DataContext?.Close?.ExecuteIfCan();
                    break;

                case "messageBoxButtonClickEvent":
                    DataContext?.ButtonClicked?.ExecuteIfCan(data.Data.ButtonId as string);
                    break;

                case "messageBoxSendSetInputValueChangedEvent":
                    // Forwards the page's current input text to the view model; a value that is
                    // not a string arrives as null.
                    DataContext?.InputValueChanged?.ExecuteIfCan(data.Data.Value as string);
                    break;

                case "bodyHeightChanged":
                    {
                        var h = data.Data.ContentHeight;
                        // Only numeric heights are accepted; any other value leaves the size
                        // unchanged.
                        if (h is not null && (h is int || h is double))
                        {
                            // The page height is multiplied by the window's DPI scale and rounded
                            // away from zero. For example, 180 at scale 1.5 gives 270, and 150.5
                            // at scale 1.0 gives 151. The width is kept.
                            var newHeight = (int)Math.Round((double)h * NativeMethods.GetDpiScale(Content.Handle), MidpointRounding.AwayFromZero);
                            Content.Size = new System.Drawing.Size(Content.Size.Width, newHeight);
                        }
                    }
                    break;
                case "enterKeydown":
                    TryAcceptPrimaryButton();
                    break;
            }
        }
    }
}
