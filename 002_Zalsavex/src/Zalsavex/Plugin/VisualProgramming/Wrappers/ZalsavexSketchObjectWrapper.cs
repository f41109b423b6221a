/*
 * Generic base for sketch wrappers, parameterized by the sketch's 2D geometry type. It exposes the
 * parent id, both transform arrays and the user points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry2;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexSketchObjectWrapper<T> : ZalsavexKnownObjectWrapper, IZalsavexSketchObjectWrapper where T : IGeometry2
    {
        private readonly SketchObject<T> sketchObject;
        internal SketchObject<T> SketchObject => sketchObject;
        public Guid? ParentObjectId => sketchObject.ParentObjectId;
        public double[] TransformationMatrix => sketchObject.TransformationMatrix;
        public double[] SketchTransform => sketchObject.SketchTransform;

        /// <summary>
        /// Builds a new list on each read, with one point wrapper for each user point, in the same
        /// order.
        /// </summary>
        public List<IZalsavexPoint2Wrapper> Points =>
            sketchObject.UserPoints.Select(q => new ZalsavexPoint2Wrapper(q)).ToList<IZalsavexPoint2Wrapper>();

        /// <summary>
        /// The cast to IKnownAlmetiaObject is checked at run time and throws InvalidCastException
        /// if the sketch does not implement that interface.
        /// </summary>
        internal ZalsavexSketchObjectWrapper(SketchObject<T> sketchObject):base((IKnownAlmetiaObject)sketchObject)
        {
            this.sketchObject = sketchObject;
        }
        
    }
}
