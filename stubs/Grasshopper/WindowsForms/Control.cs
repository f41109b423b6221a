// Stand-in for System.Windows.Forms controls (stubs/Grasshopper/WindowsForms), as the Revit host brings them at run
// time: the control tree a panel and its web view make (children, dock, size, colours, events), with no window
// handle, since there is no window system here: handles stay unmade and work asked of a control runs on the caller.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace System.Windows.Forms
{
    public enum DockStyle
    {
        None = 0,
        Top = 1,
        Bottom = 2,
        Left = 3,
        Right = 4,
        Fill = 5,
    }

    [Flags]
    public enum ControlStyles
    {
        UserPaint = 2,
        AllPaintingInWmPaint = 8192,
    }

    [Flags]
    public enum MouseButtons
    {
        None = 0,
        Left = 0x100000,
        Right = 0x200000,
        Middle = 0x400000,
    }

    public class MouseEventArgs : EventArgs
    {
        public MouseEventArgs(MouseButtons button, int clicks, int x, int y, int delta)
        {
            Button = button;
            Clicks = clicks;
            X = x;
            Y = y;
            Delta = delta;
        }

        public MouseButtons Button { get; }
        public int Clicks { get; }
        public int X { get; }
        public int Y { get; }
        public int Delta { get; }
    }

    public delegate void MouseEventHandler(object? sender, MouseEventArgs e);

    public class Control : Component
    {
        private ControlStyles styles;
        private Size size;

        public Control()
        {
            Controls = new ControlCollection(this);
        }

        public ControlCollection Controls { get; }
        public Control? Parent { get; private set; }
        public Color BackColor { get; set; }
        public DockStyle Dock { get; set; }
        public Point Location { get; set; }
        public bool Visible { get; set; } = true;
        public Size MinimumSize { get; set; }
        public bool Created { get; private set; }
        public bool IsDisposed { get; private set; }

        /// <summary>No window is made here, so no handle exists.</summary>
        public bool IsHandleCreated => false;
        public IntPtr Handle => IntPtr.Zero;

        /// <summary>Without a handle there is no thread to marshal to.</summary>
        public bool InvokeRequired => false;

        public Size Size
        {
            get => size;
            set
            {
                if (size != value)
                {
                    size = value;
                    SizeChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public int Width => size.Width;
        public int Height => size.Height;

        /// <summary>Never raised: no handle is made here.</summary>
        public event EventHandler? HandleCreated { add { } remove { } }
        public event EventHandler? SizeChanged;
        /// <summary>Never raised: there is no mouse here.</summary>
        public event MouseEventHandler? MouseUp { add { } remove { } }

        public void CreateControl()
        {
            Created = true;
            foreach (Control child in Controls)
            {
                child.CreateControl();
            }
        }

        public void Invoke(Action method) => method();

        public T Invoke<T>(Func<T> method) => method();

        public void Update()
        {
        }

        public void Invalidate(bool invalidateChildren)
        {
        }

        protected void SetStyle(ControlStyles flag, bool value) => styles = value ? styles | flag : styles & ~flag;

        protected override void Dispose(bool disposing)
        {
            if (disposing && !IsDisposed)
            {
                IsDisposed = true;
                foreach (Control child in Controls.ToArray())
                {
                    child.Dispose();
                }

                Parent?.Controls.Remove(this);
            }

            base.Dispose(disposing);
        }

        public class ControlCollection : IEnumerable
        {
            private readonly Control owner;
            private readonly List<Control> controls = new();

            public ControlCollection(Control owner)
            {
                this.owner = owner;
            }

            public int Count => controls.Count;

            public Control this[int index] => controls[index];

            public void Add(Control? value)
            {
                if (value == null || controls.Contains(value))
                {
                    return;
                }

                value.Parent?.Controls.Remove(value);
                controls.Add(value);
                value.Parent = owner;
            }

            public void Remove(Control? value)
            {
                if (value != null && controls.Remove(value))
                {
                    value.Parent = null;
                }
            }

            internal Control[] ToArray() => controls.ToArray();

            public IEnumerator GetEnumerator() => controls.GetEnumerator();
        }
    }

    public class Panel : ScrollableControl
    {
    }
}
