/*
 * Tries to start an import for the given state and returns a bool telling whether it started.
 */
using Zalsavex.Plugin.UI.States;

namespace Zalsavex.Plugin.UI.Abstractions;

public interface ISyncRequestsDispatcher
{
    bool TryStartImport(ImportState importState);
}
