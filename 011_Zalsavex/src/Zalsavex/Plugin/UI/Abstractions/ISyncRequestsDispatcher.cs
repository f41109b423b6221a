/*
 * Tries to start an import from an ImportState; by the Try convention, the bool tells whether it
 * started.
 */
using Zalsavex.Plugin.UI.States;

namespace Zalsavex.Plugin.UI.Abstractions
{
    public interface ISyncRequestsDispatcher
    {
        public bool TryStartImport(ImportState importState);
    }
}
