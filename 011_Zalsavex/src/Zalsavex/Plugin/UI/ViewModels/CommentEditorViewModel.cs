/*
 * Holds the comment editor's bindable state for the editor view. The constructor wires the view's
 * commands straight to the integration's methods and subscribes to the integration's change
 * events, whose handlers copy each new value into a property that raises change notification. The
 * theme starts from the theme provider and then follows UIThemeChangedMessage through the
 * messenger. Dispose removes every subscription, so the integration and the messenger stop
 * reaching this instance and updating its properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Input;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core.Messaging;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.UI.ViewModels
{
    /// <summary>
    /// The comment editor's state, kept in step with the plug-in that hosts the editor: the host's
    /// events set the comment, place, size and visibility; the editor's events run the host's
    /// calls through the commands.
    /// </summary>
    public class CommentEditorViewModel : NotifyPropertyChangedBase, IDisposable
    {
        private readonly ICommentEditorPluginIntegration integration;
        /// <summary>
        /// The default editor size holds until the host reports one through SizeChanged.
        /// </summary>
        private Size size = new(CanvasAppConstants.DefaultEditorWidth, CanvasAppConstants.DefaultEditorHeight);
        private IntPtr parentWindow;
        /// <summary>
        /// The origin holds until the first LocationChanged event.
        /// </summary>
        private DomainPoint3D commentWindowLocation = new(0, 0, 0);
        private bool isVisible;
        private bool isLightTheme;
        private PluginComment currentComment;
        private List<DomainUser> mentions;
        private DomainUser currentUser;
        /// <summary>
        /// Starts empty rather than null, and the setter keeps it that way, so the view can
        /// enumerate boards at any time.
        /// </summary>
        private IEnumerable<DomainBoard> boards = [];
        private CommentSources sources;

        public CommentEditorViewModel(ICommentEditorPluginIntegration integration, UIThemeProvider uiThemeProvider)
        {
            this.integration = integration.ThrowIfNull(nameof(integration));
            // Read once here; later theme changes arrive only through the message registered
            // below.
            isLightTheme = uiThemeProvider.IsLightTheme;

            // The commands forward their parameters to the integration without checks; the view
            // supplies the handle, size or text each one takes.
            SetHostHandle = new RelayCommand<IntPtr>(integration.SetHostHandle);
            ContentSizeChanged = new RelayCommand<Size>(integration.ContentHeightChanged);
            SendComment = new RelayCommand<string>(integration.SendComment);
            SendReply = new RelayCommand<string>(integration.SendReply);
            // The view passes the reply id and its new text together as one tuple parameter, which
            // is split into the integration's two arguments.
            EditReply = new RelayCommand<(Guid replyId, string text)>(p => integration.EditReply(p.replyId, p.text));
            CommentTextChanged = new RelayCommand<string>(integration.CommentTextChanged);
            ReplyTextChanged = new RelayCommand<string>(integration.ReplyTextChanged);
            Close = new RelayCommand(() => integration.Close());

            // Each handler added here is removed in Dispose; the integration's events hold
            // references to this instance until then.
            integration.BoardsChanged += OnBoardsChanged;
            integration.CommentChanged += OnCommentChanged;
            integration.LocationChanged += OnLocationChanged;
            integration.SizeChanged += OnSizeChanged;
            integration.ParentWindowChanged += OnParentWindowChanged;
            integration.VisibilityChanged += OnVisibilityChanged;
            // The messenger callback updates IsLightTheme, so a theme switch raises a change
            // notification for the view.
            Messenger.Register<UIThemeChangedMessage>(this, m => IsLightTheme = m.IsLightTheme);
        }

        public Size Size
        {
            get => size;
            set => SetProperty(ref size, value);
        }

        public IntPtr ParentWindow
        {
            get => parentWindow;
            set => SetProperty(ref parentWindow, value);
        }

        /// <summary>
        /// The editor's place in its parent window, in pixels (X and Y).
        /// </summary>
        public DomainPoint3D CommentWindowLocation
        {
            get => commentWindowLocation;
            set => SetProperty(ref commentWindowLocation, value);
        }

        public bool IsVisible
        {
            get => isVisible;
            set => SetProperty(ref isVisible, value);
        }

        public bool IsLightTheme
        {
            get => isLightTheme;
            set => SetProperty(ref isLightTheme, value);
        }

        public PluginComment CurrentComment
        {
            get => currentComment;
            set => SetProperty(ref currentComment, value);
        }

        public List<DomainUser> Mentions
        {
            get => mentions;
            set => SetProperty(ref mentions, value);
        }

        public DomainUser CurrentUser
        {
            get => currentUser;
            set => SetProperty(ref currentUser, value);
        }

        public IEnumerable<DomainBoard> Boards
        {
            get => boards;
            // A null list from the host becomes an empty one, e.g. when BoardsChanged reports
            // null.
            set => SetProperty(ref boards, value ?? []);
        }

        public CommentSources Sources
        {
            get => sources;
            set => SetProperty(ref sources, value);
        }

        public ICommand SetHostHandle { get; }

        public ICommand ContentSizeChanged { get; }

        public ICommand SendComment { get; }

        public ICommand SendReply { get; }

        public ICommand EditReply { get; }

        public ICommand CommentTextChanged { get; }

        public ICommand ReplyTextChanged { get; }

        public ICommand Close { get; }

        /// <summary>
        /// Unsubscribes exactly the handlers the constructor added and unregisters from the
        /// messenger, so no host event or theme message updates this instance afterwards.
        /// </summary>
        public void Dispose()
        {
            integration.BoardsChanged -= OnBoardsChanged;
            integration.CommentChanged -= OnCommentChanged;
            integration.LocationChanged -= OnLocationChanged;
            integration.SizeChanged -= OnSizeChanged;
            integration.ParentWindowChanged -= OnParentWindowChanged;
            integration.VisibilityChanged -= OnVisibilityChanged;
            Messenger.Unregister<UIThemeChangedMessage>(this);
            GC.SuppressFinalize(this);
        }

        private void OnBoardsChanged(IEnumerable<DomainBoard> newBoards) => Boards = newBoards;

        private void OnCommentChanged(PluginComment pluginComment)
        {
            CurrentComment = pluginComment;
            // Sources follows the comment, becoming null when the host clears the comment with
            // null.
            Sources = pluginComment?.Sources;
        }

        private void OnLocationChanged(DomainPoint3D point) => CommentWindowLocation = point;

        private void OnSizeChanged(Size newSize) => Size = newSize;

        private void OnParentWindowChanged(IntPtr newParentWindow) => ParentWindow = newParentWindow;

        private void OnVisibilityChanged(bool visible) => IsVisible = visible;
    }
}
