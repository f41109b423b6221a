/*
 * Project notification channels the plugin can tell apart.
 */
namespace Zalsavex.Plugin.Core;

internal enum NotificationChannel
{
    ProjectChangesets,
    ProjectBoardUpdates,
    ProjectCommentUpdates,
    ProjectObjectDeleted,
    ProjectModelsChanged,
    ProjectMembers,
}
