/*
 * Adds an object id and an owning project to the base object. The same wrapper goes to the base
 * and is also kept here, typed as a known object, so that ObjectId can be read.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexObjectWithId : ZalsavexObject
    {
        private readonly IZalsavexKnownObjectWrapper zalsavexObject;
        private readonly ZalsavexProject zalsavexProject;

        internal IZalsavexKnownObjectWrapper ZalsavexObjectWithIdImpl => zalsavexObject;

        public ZalsavexProject Project => zalsavexProject;

        /// <summary>
        /// Reads without a null check, so this property needs a non-null wrapper, unlike the
        /// null-tolerant base properties.
        /// </summary>
        public Guid ObjectId => zalsavexObject.ObjectId;

        public ZalsavexObjectWithId(
            IZalsavexKnownObjectWrapper zalsavexObject,
            ZalsavexProject project)
            : base(zalsavexObject)
        {
            this.zalsavexObject = zalsavexObject;
            this.zalsavexProject = project;
        }

        public override string ToString() => "ZalsavexObjectWithId: " + CreatedBy?.ToString();
    }
}
