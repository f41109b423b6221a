// Stand-in for WPF's WindowsBase object model and geometry values (System.Windows): the bases the add-ins' images and
// elements derive from (no property system, no change notification), and Size and Rect as plain values.
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject : DispatcherObject
    {
    }

    /// <summary>An object that can be made read-only; frozen objects may be used from any thread.</summary>
    public abstract class Freezable : DependencyObject
    {
        public bool IsFrozen { get; private set; }

        public void Freeze() => IsFrozen = true;
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Width and Height must be non-negative.");
            }

            Width = width;
            Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public override string ToString() => $"{Width},{Height}";
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentException("Width and Height must be non-negative.");
            }

            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public override string ToString() => $"{X},{Y},{Width},{Height}";
    }
}
