/*
 * Base for sketch shapes. It reads the parent id, two transform arrays and the outline points from
 * one sketch wrapper, and its subclasses only add their own labels or measurements. The base
 * constructor is internal, so only code in this assembly can create a plain sketch object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexSketchObject : ZalsavexObjectWithId
    {
        private readonly IZalsavexSketchObjectWrapper zalsavexSketchObject;

        internal IZalsavexSketchObjectWrapper ZalsavexSketchObjectImpl => zalsavexSketchObject;

        public Guid? ParentObjectId => zalsavexSketchObject.ParentObjectId;

        /// <summary>
        /// Both arrays are returned exactly as the wrapper gives them, with no length or layout
        /// check here.
        /// </summary>
        public double[] TransformationMatrix => zalsavexSketchObject.TransformationMatrix;

        public double[] SketchTransform => zalsavexSketchObject.SketchTransform;

        /// <summary>
        /// Each read makes new ZalsavexPoint2 objects, so repeated reads allocate and do not return
        /// the same instances.
        /// </summary>
        public List<ZalsavexPoint2> Points =>
            zalsavexSketchObject.Points.Select(p => new ZalsavexPoint2(p)).ToList();

        internal ZalsavexSketchObject(
            IZalsavexSketchObjectWrapper zalsavexSketchObject,
            ZalsavexProject project)
            : base(zalsavexSketchObject, project)
        {
            this.zalsavexSketchObject = zalsavexSketchObject;
        }

        public override string ToString() => "SketchObject";
    }
}
