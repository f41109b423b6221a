// Stand-in for WPF's element bases (PresentationCore, System.Windows[.Media]): the classes the add-ins' views derive
// from, with no layout or rendering.
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
    }

    public enum SizeToContent
    {
        Manual = 0,
        Width = 1,
        Height = 2,
        WidthAndHeight = 3,
    }
}
