using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Win32;
using Zalsavex.Plugin.UI.Commands;

namespace Zalsavex.Plugin.UI.Views
{
    /// <summary>
    /// The comment editor app's events (<see cref="CanvasAppConstants"/>), passed to the view
    /// model's commands.
    /// </summary>
    public partial class CommentEditorView
    {
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            HandleWebMessage(WebViewHost.ConvertWebMessage(e) as IDictionary<string, object>);
        }

        /// <summary>
        /// Messages without an event name, with an unknown one or without the data an event needs
        /// are ignored.
        /// </summary>
        private void HandleWebMessage(IDictionary<string, object>? message)
        {
            if (disposed || message is null || !message.TryGetValue("EventName", out var name))
            {
                return;
            }

            var data = message.TryGetValue("Data", out var value) ? value as IDictionary<string, object> : null;
            switch (name as string)
            {
                case CanvasAppConstants.PluginAppMountedEvent:
                    // Everything sent before the app was mounted was dropped, so the whole state
                    // goes again.
                    isWebAppReady = true;
                    RefreshState();
                    break;
                case CanvasAppConstants.CommentSubmitEvent:
                    ExecuteCommandIfCommentIsNotEmpty(GetString(data, "Text"), viewModel.SendComment);
                    break;
                case CanvasAppConstants.ReplySubmitEvent:
                    ExecuteCommandIfCommentIsNotEmpty(GetString(data, "Text"), viewModel.SendReply);
                    break;
                case CanvasAppConstants.ReplyEditEvent:
                    if (Guid.TryParse(GetString(data, "ReplyId"), out var replyId))
                    {
                        viewModel.EditReply?.ExecuteIfCan((replyId, GetString(data, "Text")));
                    }

                    break;
                case CanvasAppConstants.CommentTextEvent:
                    viewModel.CommentTextChanged?.ExecuteIfCan(GetString(data, "Text"));
                    break;
                case CanvasAppConstants.CommentReplyEvent:
                    viewModel.ReplyTextChanged?.ExecuteIfCan(GetString(data, "Text"));
                    break;
                case CanvasAppConstants.CommentEditorHeightChanged:
                    OnContentHeightChanged(data);
                    break;
                case CanvasAppConstants.EscapeKeydownKeyboardEvent:
                    viewModel.Close?.ExecuteIfCan();
                    break;
            }
        }

        /// <summary>
        /// The page reports its height in CSS pixels; the host gets the content size in device
        /// pixels at the editor's width.
        /// </summary>
        private void OnContentHeightChanged(IDictionary<string, object>? data)
        {
            if (data is null || !data.TryGetValue("ContentHeight", out var height) || height is not (int or double))
            {
                return;
            }

            var scale = Content.IsHandleCreated ? NativeMethods.GetDpiScale(Content.Handle) : 1d;
            currentContentSize = new Size(currentContentSize.Width, (int)Math.Round(Convert.ToDouble(height) * scale, MidpointRounding.AwayFromZero));
            viewModel.ContentSizeChanged?.ExecuteIfCan(currentContentSize);
        }

        private static string GetString(IDictionary<string, object>? data, string name)
        {
            return data is not null && data.TryGetValue(name, out var value) ? value as string ?? string.Empty : string.Empty;
        }
    }
}
