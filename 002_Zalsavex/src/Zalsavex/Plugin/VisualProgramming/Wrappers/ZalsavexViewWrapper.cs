/*
 * Wraps a view as a known object, exposing its target point, its transform and a name taken from
 * its properties.
 */
using System;
using System.Text.RegularExpressions;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexViewWrapper : ZalsavexKnownObjectWrapper, IZalsavexViewWrapper
    {
        readonly AlmetiaView view;

        /// <summary>
        /// The pattern match yields null when the target is null or is not a Point.
        /// </summary>
        public IZalsavexPointWrapper? Target => view.Target is Point p ? new ZalsavexPointWrapper(p) : null;
        public double[] TransformationMatrix => view.TransformationMatrix;
        public AlmetiaView Value => view;
        /// <summary>
        /// Empty when there are no properties or no name key; otherwise the almetia: scheme prefix
        /// is stripped, as for asset names.
        /// </summary>
        public string Name => (view.Properties?.TryGetValue("almetia/view/name", out var result) ?? false) ? Regex.Replace(result, @"^almetia:[a-z]+\/", "") : "";

        public ZalsavexViewWrapper(AlmetiaView view) : base(view)
        {
            this.view = view;
        }
    }
}
