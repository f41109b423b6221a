// Stand-in for System.Windows.Forms (stubs/Grasshopper/WindowsForms): a context menu as a list of items that can be
// read and clicked.
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms
{
    public class ToolStripItem
    {
        public ToolStripItem()
        {
        }

        public ToolStripItem(string? text, Image? image, EventHandler? onClick)
        {
            Text = text;
            if (onClick != null)
            {
                Click += onClick;
            }
        }

        public string? Text { get; set; }

        public bool Enabled { get; set; } = true;

        public event EventHandler? Click;

        public void PerformClick()
        {
            if (Enabled)
            {
                Click?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class ToolStripMenuItem : ToolStripItem
    {
        public ToolStripMenuItem(string? text)
            : base(text, null, null)
        {
        }

        public ToolStripMenuItem(string? text, Image? image, EventHandler? onClick)
            : base(text, image, onClick)
        {
        }

        public bool Checked { get; set; }
    }

    public class ToolStripSeparator : ToolStripItem
    {
    }

    public class ToolStripItemCollection : List<ToolStripItem>
    {
        public new ToolStripItem Add(ToolStripItem value)
        {
            base.Add(value);
            return value;
        }

        public ToolStripItem Add(string? text)
        {
            return Add(new ToolStripMenuItem(text));
        }
    }

    public class ToolStripDropDown
    {
        public ToolStripItemCollection Items { get; } = new();
    }
}
