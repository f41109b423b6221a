/*
 * The current NetworkStatus, plus an event carrying NetworkStatusEventArgs for reachability
 * changes.
 */
using System;

namespace Amazon.Util.Internal.PlatformServices
{
    public interface INetworkReachability
    {
        NetworkStatus NetworkStatus
        {
            get;
        }

        event EventHandler<NetworkStatusEventArgs> NetworkReachabilityChanged;
    }
}
