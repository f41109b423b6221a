/*
 * Identifies a UI web app, with None meaning no app.
 */
namespace Zalsavex.Plugin.Core.Enums;

public enum UIWebApp
{
    None,
    Noodle,
    CommentEditor,
    MessageBox
}
