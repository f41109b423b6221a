// Stand-in for Eto.Wpf's platform (Eto.Wpf.Platform), which Rhino initializes for Eto at start so that plug-ins'
// Eto panels can be created: only the handler of the Eto control the plug-ins create on their own (Panel, which a
// Rhino panel derives from), over a WPF ContentControl of the WPF stand-in. Nothing is laid out or shown.
using Eto.Forms;
using Eto.Wpf.Forms.Controls;

namespace Eto.Wpf
{
    public class Platform : Eto.Platform
    {
        public Platform()
        {
            Add<Panel.IHandler>(() => new PanelHandler());
        }

        public override string ID => "Wpf";

        public override bool IsDesktop => true;

        public override bool IsWpf => true;
    }
}

namespace Eto.Wpf.Forms.Controls
{
    /// <summary>A panel: its content is the WPF element of the content's handler, held by a WPF ContentControl.</summary>
    public class PanelHandler : NativeControlHandler, Panel.IHandler
    {
        private Eto.Forms.Control? content;

        public PanelHandler() : base(new System.Windows.Controls.ContentControl()) { }

        public Eto.Forms.Control? Content
        {
            get => content;
            set
            {
                content = value;
                ((System.Windows.Controls.ContentControl)Control).Content = (value?.Handler as NativeControlHandler)?.Control;
            }
        }

        public Eto.Drawing.Padding Padding { get; set; }
        public Eto.Drawing.Size MinimumSize { get; set; }
        public Eto.Drawing.Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
    }
}
