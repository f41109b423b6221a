// Stand-in for WPF's single-child and multi-child holders (PresentationFramework, System.Windows.Controls): Decorator
// and Panel with its children, which are the elements' logical parents; no layout.
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Controls
{
    public class Decorator : FrameworkElement
    {
        private UIElement? child;

        public virtual UIElement? Child
        {
            get => child;
            set
            {
                Reparent(this, child, value);
                child = value;
            }
        }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
    }

    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> elements = new();
        private readonly FrameworkElement parent;

        internal UIElementCollection(FrameworkElement parent)
        {
            this.parent = parent;
        }

        public int Count => elements.Count;

        public virtual int Add(UIElement element)
        {
            FrameworkElement.Reparent(parent, null, element);
            elements.Add(element);
            return elements.Count - 1;
        }

        public virtual void Remove(UIElement element)
        {
            if (elements.Remove(element))
            {
                FrameworkElement.Reparent(parent, element, null);
            }
        }

        public IEnumerator GetEnumerator() => elements.GetEnumerator();
    }
}
