/*
 * Hosts the comment editor web app in a WebView2 host control and keeps it in step with
 * CommentEditorViewModel. Property changes become either direct host calls (size, parent,
 * location, visibility) or scripts that push theme, comment, mentions, current user, boards and
 * sources. Every script goes through ExecuteScriptAsync, which drops it unless isWebAppReady is
 * set, so RefreshState can replay the full state afterwards. Browser handle changes are passed to
 * the SetHostHandle command, and Dispose unhooks all events and disposes both the view model and
 * the host, only once.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Text.Tiptap;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.ViewModels;
using Zalsavex.Plugin.UI.WebView;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;

namespace Zalsavex.Plugin.UI.Views
{
    public partial class CommentEditorView : IDisposable
    {
        /// <summary>
        /// Width 320, height 86; this is the starting content size handed to the host at
        /// construction.
        /// </summary>
        private static readonly Size defaultSize = new Size(320, 86);

        private readonly CommentEditorWebViewHost webViewHost;
        private readonly CommentEditorViewModel viewModel;
        private readonly ILogger<CommentEditorView> logger;

        private bool disposed;

        /// <summary>
        /// Gate for all scripts: while false, scripts are discarded, not queued, so state pushed
        /// earlier must be replayed.
        /// </summary>
        private bool isWebAppReady;

        private Size currentContentSize;

        public Control Content => webViewHost.Content;

        public CommentEditorView(CommentEditorViewModel viewModel, WebAppUriProvider uriProvider, WebView2EnvironmentProvider environmentProvider, ILogger<CommentEditorView> logger)
        {
            this.logger = logger;
            this.viewModel = viewModel;
            this.viewModel.PropertyChanged += OnViewModelPropertyChanged;
            this.currentContentSize = defaultSize;

            // The host starts at defaultSize; the view model's own Size is applied only when it
            // changes or when RefreshState runs.
            webViewHost = new CommentEditorWebViewHost(uriProvider.CommentEditor(), currentContentSize, environmentProvider, logger);

            // This view is the recipient, and the handler reacts only to dev-tools requests meant
            // for the comment editor app.
            Messenger.Register<OpenWebViewDevToolsMessage>(this, m =>
            {
                if (m.App == UIWebApp.CommentEditor)
                    webViewHost.ShowDevTools();
            });

            webViewHost.WebMessageReceived += OnWebMessageReceived;
            webViewHost.NavigationCompleted += OnNavigationCompleted;
            webViewHost.BrowserHandleChanged += OnBrowserHandleChanged;

            // Reports the current browser handle right away, so the view model has it even if
            // BrowserHandleChanged never fires.
            viewModel.SetHostHandle?.ExecuteIfCan(webViewHost.BrowserHandle);
        }

        /// <summary>
        /// Dispose of the view.
        /// </summary>
        public void Dispose()
        {
            // Repeat calls return here, so handlers are not removed twice and the view model and
            // host are not disposed twice.
            if (disposed) return;

            disposed = true;

            // Unhook view model event handlers.
            viewModel.PropertyChanged -= OnViewModelPropertyChanged;

            webViewHost.WebMessageReceived -= OnWebMessageReceived;
            webViewHost.NavigationCompleted -= OnNavigationCompleted;
            webViewHost.BrowserHandleChanged -= OnBrowserHandleChanged;

            // Dispose of the view model.
            viewModel.Dispose();

            webViewHost.Dispose();

            GC.SuppressFinalize(this);
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(CommentEditorViewModel.Size):
                    webViewHost.SetSize(viewModel.Size);
                    break;
                case nameof(CommentEditorViewModel.ParentWindow):
                    webViewHost.SetParent(viewModel.ParentWindow);
                    break;
                case nameof(CommentEditorViewModel.CommentWindowLocation):
                    // The cast truncates toward zero, so X 12.7 becomes 12 and -3.5 becomes -3.
                    webViewHost.SetLocation(new Point((int)viewModel.CommentWindowLocation.X, (int)viewModel.CommentWindowLocation.Y));
                    break;
                case nameof(CommentEditorViewModel.IsVisible):
                    webViewHost.SetVisibility(viewModel.IsVisible);

                    // Hiding clears the page's comment and turns memory usage off; showing turns
                    // it back on, reports the current content size and resends the current user.
                    if (!viewModel.IsVisible)
                    {
                        ExecuteScriptAsync($"Zalsavex.Canvas.SendCommentClearEvent()");
                        webViewHost.SetMemoryUsageActive(false);
                    }
                    else
                    {
                        webViewHost.SetMemoryUsageActive(true);
                        viewModel.ContentSizeChanged?.ExecuteIfCan(Content.Size);
                        SetCurrentUser();
                    }
                    break;
                case nameof(CommentEditorViewModel.IsLightTheme):
                    SetTheme(viewModel.IsLightTheme);
                    break;
                case nameof(CommentEditorViewModel.CurrentComment):
                    // A null comment leaves the page's last comment in place instead of clearing
                    // it.
                    if (viewModel.CurrentComment is null) return;
                    string comment = viewModel.CurrentComment.ToJson();
                    ExecuteScriptAsync($"Zalsavex.Canvas.SendSetAlmetiaCommentsEvent({comment})");
                    break;
                case nameof(CommentEditorViewModel.Mentions):
                    if (viewModel.Mentions is null) return;
                    string users = DomainToJsonConverter.SerializeUsers(viewModel.Mentions);
                    ExecuteScriptAsync($"Zalsavex.Canvas.SendSetAlmetiaMentionableUsersListEvent({users})");
                    break;
                case nameof(CommentEditorViewModel.CurrentUser):
                    SetCurrentUser();
                    break;
                case nameof(CommentEditorViewModel.Boards):
                    SetBoards();
                    break;
                case nameof(CommentEditorViewModel.Sources):
                    SetSources();
                    break;
            }
        }

        /// <summary>
        /// Each completed navigation reapplies the theme, which is still dropped if the web app is
        /// not yet marked ready.
        /// </summary>
        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            SetTheme(viewModel.IsLightTheme);
        }

        private void OnBrowserHandleChanged(object? sender, IntPtr handle)
        {
            viewModel.SetHostHandle?.ExecuteIfCan(handle);
        }

        private void ExecuteScriptAsync(string script)
        {
            if (isWebAppReady)
            {
                webViewHost.ExecuteAsync(script);
            }
        }

        private void SetTheme(bool isLightTheme)
        {
            ExecuteScriptAsync(isLightTheme ? "Zalsavex.SetTheme(true)" : "Zalsavex.SetTheme(false)");
        }

        /// <summary>
        /// Runs the command only when the text parses as a Tiptap document that is not empty; the
        /// raw JSON string, not the parsed node, is passed on, and parse failures are logged as
        /// warnings instead of thrown.
        /// </summary>
        private void ExecuteCommandIfCommentIsNotEmpty(string commentText, ICommand? command)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(commentText))
                {
                    TiptapNode tiptapDocument = TiptapDocumentSerializer.FromJson(commentText, null);

                    if (!TiptapNode.IsNullOrWhiteSpace(tiptapDocument) && command is not null)
                    {
                        command.ExecuteIfCan(commentText);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Invalid comment data.");
            }
        }

        /// <summary>
        /// The size is set through a host call and is not gated; every later step is a script and
        /// is sent only once the web app is ready.
        /// </summary>
        private void RefreshState()
        {
            webViewHost.SetSize(viewModel.Size);

            SetTheme(viewModel.IsLightTheme);

            SetCurrentUser();

            if (viewModel.CurrentComment is not null)
            {
                string comment = viewModel.CurrentComment.ToJson();
                ExecuteScriptAsync($"Zalsavex.Canvas.SendSetAlmetiaCommentsEvent({comment})");
            }

            if (viewModel.Mentions is not null)
            {
                string users = DomainToJsonConverter.SerializeUsers(viewModel.Mentions);
                ExecuteScriptAsync($"Zalsavex.Canvas.SendSetAlmetiaMentionableUsersListEvent({users})");
            }

            SetBoards();
            SetSources();
        }

        private void SetCurrentUser()
        {
            string user = DomainToJsonConverter.SerializeUser(viewModel.CurrentUser);
            ExecuteScriptAsync($"Zalsavex.Canvas.SendSetCurrentUserEvent({user})");
        }

        private void SetBoards()
        {
            // No boards sends the call with no argument, which the page receives as an empty list
            // request.
            if (viewModel == null || !viewModel.Boards.Any())
            {
                ExecuteScriptAsync($"Zalsavex.Canvas.SendSetBoardListEvent()");
                return;
            }

            // Boards that convert to null are dropped, so three boards with one failed conversion
            // produce a two-item array; the rest are converted again into the serializer's object
            // form.
            var boardData = viewModel.Boards
                .Select(b => BoardConverter.ToAlmetia(b))
                .Where(b => b != null)
                .Cast<Almetia.Core.Model.Board>()
                .Select(b => AlmetiaObjectConverter.Convert(b));

            string boards = AlmetiaJsonSerializer.Serialize(boardData);
            ExecuteScriptAsync($"Zalsavex.Canvas.SendSetBoardListEvent({boards})");
        }

        private void SetSources()
        {
            // A null Sources is replaced by an empty CommentSources, so the page always receives a
            // serialized object.
            string sources = AlmetiaJsonSerializer.Serialize(viewModel?.Sources ?? new CommentSources(Enumerable.Empty<Guid>()));
            ExecuteScriptAsync($"Zalsavex.Canvas.SendSetCommentSourceEvent({sources})");
        }
    }
}
