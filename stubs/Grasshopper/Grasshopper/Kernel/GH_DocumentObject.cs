// Stand-in for Grasshopper (stubs/Grasshopper): the base of everything on the canvas (names, ids, context menu,
// expiry, saving) and of objects that solve and carry runtime messages.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel
{
    public abstract class GH_DocumentObject
    {
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; }

        public string NickName { get; }

        public string Category { get; }

        public string SubCategory { get; }

        public Guid InstanceGuid { get; } = Guid.NewGuid();

        public abstract Guid ComponentGuid { get; }

        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        protected virtual Bitmap? Icon => null;

        /// <summary>The document the object sits in; null until it is placed in one.</summary>
        internal GH_Document? Document { get; set; }

        /// <summary>Marks the object's results stale; with recompute, asks its document for a new solution.</summary>
        public virtual void ExpireSolution(bool recompute)
        {
            ExpireDownStreamObjects();
            if (recompute)
            {
                Document?.ScheduleSolution(this);
            }
        }

        protected virtual void ExpireDownStreamObjects()
        {
        }

        public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
        }

        public virtual bool Write(GH_IWriter writer) => true;

        public virtual bool Read(GH_IReader reader) => true;

        public static void Menu_AppendSeparator(ToolStripDropDown menu) => menu.Items.Add(new ToolStripSeparator());

        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text, null, click) { Enabled = enabled, Checked = @checked };
            menu.Items.Add(item);
            return item;
        }
    }

    public abstract class GH_ActiveObject : GH_DocumentObject
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> runtimeMessages = new();

        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }

        /// <summary>A locked (disabled) object does not solve.</summary>
        public bool Locked { get; set; }

        public IReadOnlyList<(GH_RuntimeMessageLevel Level, string Text)> RuntimeMessages => runtimeMessages;

        public virtual void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) => AddKernelMessage(level, text);

        public void ClearRuntimeMessages() => runtimeMessages.Clear();

        /// <summary>The kernel's own messages (failed inputs, failed conversions), past any override.</summary>
        internal void AddKernelMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (runtimeMessages)
            {
                runtimeMessages.Add((level, text));
            }
        }
    }
}
