namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when the core backend (Zalsavex1 / Zalsavex2) has changed.
    /// </summary>
    public class BackendChangedMessage
    {
    }
}
