/*
 * Reachability states with implicit values; NotReachable is 0, so it is the default value.
 */
namespace Amazon.Util.Internal.PlatformServices
{
    public enum NetworkStatus
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaWiFiNetwork
    };
}
