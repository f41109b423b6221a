// Stand-in for WPF's framework elements (PresentationFramework, System.Windows[.Controls]): the bases of the add-ins'
// panes and views, holding their content; no layout, templates or rendering.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;

        public double Height { get; set; } = double.NaN;

        /// <summary>The logical parent: the content control, decorator or panel that holds the element.</summary>
        public DependencyObject? Parent { get; private set; }

        /// <summary>Moves the logical parent from the element a holder let go of to the one it now holds.</summary>
        internal static void Reparent(DependencyObject holder, object? previous, object? next)
        {
            if (previous is FrameworkElement old && old.Parent == holder)
            {
                old.Parent = null;
            }

            if (next is FrameworkElement element)
            {
                element.Parent = holder;
            }
        }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius)
        {
            TopLeft = TopRight = BottomRight = BottomLeft = uniformRadius;
        }

        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        private object? content;

        public object? Content
        {
            get => content;
            set
            {
                Reparent(this, content, value);
                content = value;
            }
        }
    }

    public class UserControl : ContentControl
    {
    }
}
