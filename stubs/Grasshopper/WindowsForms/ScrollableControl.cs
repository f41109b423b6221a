// Stand-in for System.Windows.Forms.ScrollableControl (stubs/Grasshopper/WindowsForms), the base of a panel that
// scrolls its content (the Rhino panel's scroll panel): the scroll settings are kept; nothing scrolls here.
using System.Drawing;

namespace System.Windows.Forms
{
    public class ScrollableControl : Control
    {
        public virtual bool AutoScroll { get; set; }

        public Size AutoScrollMinSize { get; set; }
    }
}
