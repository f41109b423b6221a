/*
 * Declares an internal static class in the publishing namespace with no members.
 */
namespace Zalsavex.Plugin.Core.Publishing;

internal static class ChunkedChangesPublisher
{
}
