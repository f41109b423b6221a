namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when a backend switch starts (true) or is abandoned (false).
    /// </summary>
    public class BackendSwitchStateMessage
    {
        public bool IsSwitching { get; }

        public BackendSwitchStateMessage(bool isSwitching)
        {
            IsSwitching = isSwitching;
        }
    }
}
