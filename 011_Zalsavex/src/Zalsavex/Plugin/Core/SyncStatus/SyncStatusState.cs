/*
 * Lists sync statuses: none, running, completed and failed.
 */
namespace Zalsavex.Plugin.Core.SyncStatus;

public enum SyncStatusState
{
    None,
    Running,
    Completed,
    Failed,
}
