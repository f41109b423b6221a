// Stand-in for Revit's API (RevitAPI): an element collector and element filters that really filter the
// in-memory document. Written from the add-in's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> elements;

        public FilteredElementCollector(Document document)
        {
            elements = document.Elements;
        }

        /// <summary>Elements seen in a view: not types, not owned by another view, category not hidden there.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var view = document.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("viewId is not a view.");
            // Here visibility rests only on the owner view and hidden categories; Revit's view
            // collector also leaves out elements hidden in the view in other ways, such as
            // elements hidden one by one.
            elements = document.Elements.Where(e => IsInView(e, view));
        }

        /// <summary>Elements of a linked document seen in a host view.</summary>
        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            var view = hostDocument.GetElement(viewId) as View ?? throw new Exceptions.ArgumentException("viewId is not a view.");
            var link = hostDocument.GetElement(linkId) as RevitLinkInstance ?? throw new Exceptions.ArgumentException("linkId is not a link instance.");
            var linked = link.GetLinkDocument();
            elements = linked == null ? Enumerable.Empty<Element>() : linked.Elements.Where(e => IsInView(e, view) && e.OwnerViewId == ElementId.InvalidElementId);
        }

        /// <summary>
        /// An empty id collection gives an empty collector in this stub; Revit throws
        /// ArgumentException for it.
        /// </summary>
        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            var ids = new HashSet<ElementId>(elementIds);
            elements = document.Elements.Where(e => ids.Contains(e.Id));
        }

        private static bool IsInView(Element element, View view) =>
            element is not ElementType && element is not View &&
            (element.OwnerViewId == ElementId.InvalidElementId || element.OwnerViewId == view.Id) &&
            (element.Category == null || !view.GetCategoryHidden(element.Category.Id));

        private FilteredElementCollector Where(Func<Element, bool> predicate)
        {
            elements = elements.Where(predicate).ToList();
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.PassesFilter);

        /// <summary>
        /// Revit throws when results are read from a collector that has no filter applied; this
        /// stub returns whatever elements it holds.
        /// </summary>
        public IList<Element> ToElements() => elements.ToList();
        public ICollection<ElementId> ToElementIds() => elements.Select(e => e.Id).ToList();
        public Element? FirstElement() => elements.FirstOrDefault();
        public ElementId FirstElementId() => elements.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => elements.Count();
        public IEnumerator<Element> GetEnumerator() => elements.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public abstract class ElementFilter : IDisposable
    {
        protected ElementFilter(bool inverted)
        {
            Inverted = inverted;
        }

        private bool Inverted { get; }

        public bool PassesFilter(Element element) => Matches(element) != Inverted;

        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is { } element && PassesFilter(element);

        internal abstract bool Matches(Element element);

        public void Dispose()
        {
        }
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;

        public ElementClassFilter(Type type) : this(type, false)
        {
        }

        public ElementClassFilter(Type type, bool inverted) : base(inverted)
        {
            this.type = type;
        }

        internal override bool Matches(Element element) => type.IsInstanceOfType(element);
    }

    public class ElementMulticlassFilter : ElementFilter
    {
        private readonly List<Type> types;

        public ElementMulticlassFilter(IList<Type> types) : this(types, false)
        {
        }

        public ElementMulticlassFilter(IList<Type> types, bool inverted) : base(inverted)
        {
            this.types = types.ToList();
        }

        internal override bool Matches(Element element) => types.Any(t => t.IsInstanceOfType(element));
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly ElementId categoryId;

        public ElementCategoryFilter(BuiltInCategory category) : this(new ElementId(category), false)
        {
        }

        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted)
        {
            this.categoryId = categoryId;
        }

        internal override bool Matches(Element element) => element.Category?.Id == categoryId;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> categoryIds;

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false)
        {
        }

        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        {
            categoryIds = categories.Select(c => (long)c).ToHashSet();
        }

        internal override bool Matches(Element element) => element.Category != null && categoryIds.Contains(element.Category.Id.Value);
    }

    public class ElementIdSetFilter : ElementFilter
    {
        private readonly HashSet<ElementId> ids;

        /// <summary>
        /// This stub accepts an empty set; Revit rejects it with ArgumentException.
        /// </summary>
        public ElementIdSetFilter(ICollection<ElementId> ids) : base(false)
        {
            this.ids = new HashSet<ElementId>(ids);
        }

        internal override bool Matches(Element element) => ids.Contains(element.Id);
    }

    public class ElementDesignOptionFilter : ElementFilter
    {
        private readonly ElementId designOptionId;

        public ElementDesignOptionFilter(ElementId designOptionId) : this(designOptionId, false)
        {
        }

        public ElementDesignOptionFilter(ElementId designOptionId, bool inverted) : base(inverted)
        {
            this.designOptionId = designOptionId;
        }

        internal override bool Matches(Element element) => (element.DesignOption?.Id ?? ElementId.InvalidElementId) == designOptionId;
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline outline;

        public BoundingBoxIntersectsFilter(Outline outline) : this(outline, false)
        {
        }

        public BoundingBoxIntersectsFilter(Outline outline, bool inverted) : base(inverted)
        {
            this.outline = outline;
        }

        internal override bool Matches(Element element) =>
            element.get_BoundingBox(null) is { } box && outline.Intersects(new Outline(box.Min, box.Max), 0);
    }

    public class BoundingBoxIsInsideFilter : ElementFilter
    {
        private readonly Outline outline;

        public BoundingBoxIsInsideFilter(Outline outline) : this(outline, false)
        {
        }

        public BoundingBoxIsInsideFilter(Outline outline, bool inverted) : base(inverted)
        {
            this.outline = outline;
        }

        public Outline GetBoundingBox() => new Outline(outline.MinimumPoint, outline.MaximumPoint);

        internal override bool Matches(Element element) =>
            element.get_BoundingBox(null) is { } box && outline.Contains(box.Min, 0) && outline.Contains(box.Max, 0);
    }

    public class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;

        public LogicalAndFilter(ElementFilter first, ElementFilter second) : this(new List<ElementFilter> { first, second })
        {
        }

        public LogicalAndFilter(IList<ElementFilter> filters) : base(false)
        {
            this.filters = filters.ToList();
        }

        internal override bool Matches(Element element) => filters.All(f => f.PassesFilter(element));
    }

    public class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filters;

        public LogicalOrFilter(ElementFilter first, ElementFilter second) : this(new List<ElementFilter> { first, second })
        {
        }

        public LogicalOrFilter(IList<ElementFilter> filters) : base(false)
        {
            this.filters = filters.ToList();
        }

        internal override bool Matches(Element element) => filters.Any(f => f.PassesFilter(element));
    }
}
