using System;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Revit.Comments;

namespace Zalsavex.Plugin.Revit.Extensions;

using PluginComment = Core.PluginComment;

/// <summary>
/// Revit-specific plugin comment extensions.
/// </summary>
internal static class PluginCommentExtensions
{
    /// <summary>
    /// Convert the plugin comment instance to a Revit comment instance.
    /// </summary>
    /// <param name="pluginComment"></param>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    internal static RevitComment ToRevitComment(this PluginComment pluginComment)
    {
        // Only a RevitComment is ever returned as is; any other PluginComment subtype throws
        // instead of being converted, so callers must pass comments this plugin created.
        if (pluginComment is RevitComment revitComment)
        {
            return revitComment;
        }

        throw new ArgumentException("PluginComment instance is not RevitComment", nameof(pluginComment));
    }
}
