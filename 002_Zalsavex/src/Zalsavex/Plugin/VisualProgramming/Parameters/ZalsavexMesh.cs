/*
 * Wraps a mesh, exposing its parent object id directly and its face count only through the label.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexMesh : ZalsavexObjectWithId
    {
        private readonly IZalsavexMeshWrapper zalsavexMesh;

        internal IZalsavexMeshWrapper ZalsavexMeshImpl => zalsavexMesh;

        public Guid? ParentObjectId => zalsavexMesh.ParentObjectId;

        public ZalsavexMesh(
            IZalsavexMeshWrapper zalsavexMesh,
            ZalsavexProject project)
            : base(zalsavexMesh, project)
        {
            this.zalsavexMesh = zalsavexMesh;
        }

        /// <summary>
        /// The face count is read from the wrapper each time the label is built, and a null creator
        /// leaves an empty gap.
        /// </summary>
        public override string ToString() =>
            $"Mesh: Faces={zalsavexMesh.FacesCount} {CreatedBy} {ObjectId}";
    }
}
