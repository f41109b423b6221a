using System;

namespace Amazon.Util.Internal.PlatformServices
{
    /// <summary>
    /// This service is provided as a strategy to check the network reachability.
    /// A default implementation is provided in the build.
    /// Platforms supporting this feature should provide an implementation of this interface.
    /// </summary>
    public interface INetworkReachability
    {
        /// <summary>
        /// Returns the current network status, at the time the method is called
        /// </summary>
        NetworkStatus NetworkStatus { get; }
        
        /// <summary>
        /// Registers for status updates to network status. Note that the client will be called back only when the status changes,
        /// not each time the status is there when it registers for updates.
        /// </summary>
        event EventHandler<NetworkStatusEventArgs> NetworkReachabilityChanged;
    }

    /// <summary>
    /// Enum representing the various network states
    /// </summary>
    public enum NetworkStatus
    {
        /// <summary>
        /// Device is not connected to any network
        /// </summary>
        NotReachable = 0,

        /// <summary>
        /// Device is connected to a cellular network
        /// </summary>
        ReachableViaCarrierDataNetwork,

        /// <summary>
        /// Device is connected to a WiFi network
        /// </summary>
        ReachableViaWiFiNetwork
    }
}
