namespace Zalsavex.Plugin.Core.Messaging
{
    /// <summary>
    /// A message that gets sent when the plug-in's panel is shown or hidden in the host.
    /// </summary>
    public class NoodlePanelVisibilityChangedMessage
    {
        public bool IsVisible { get; }

        public NoodlePanelVisibilityChangedMessage(bool isVisible)
        {
            IsVisible = isVisible;
        }
    }
}
