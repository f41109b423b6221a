namespace Almetia.DataService.Client.Enums
{
    /// <summary>
    /// Enum for connection state. Use startup state as a start for building real state.
    /// States are based off of the signalr hub connection states.
    /// </summary>
    public enum DataServiceClientState
    {
        /// <summary>
        /// Connection explicitly stopped by the client
        /// </summary>
        Disconnected,

        /// <summary>
        /// Successfully connected to signalr
        /// </summary>
        Connected,

        /// <summary>
        /// Connection lost
        /// </summary>
        Reconnecting,

        /// <summary>
        /// Connection closed, non exceptional scenario
        /// The client's use case is finished. Start / Stop should be valid here.
        /// Connection is cheap to keep around.
        /// </summary>
        ConnectionClosed,

        /// <summary>
        /// Connection closed, exceptional scenario
        /// The client's use case is finished. Start / Stop should be valid here.
        /// Connection is cheap to keep around.
        /// </summary>
        ConnectionClosedError
    }
}
