/*
 * Wraps a mesh as a known object, exposing its container id as the parent id along with its face
 * count.
 */
using System;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Almetia.Core.Model.Geometry;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexMeshWrapper : ZalsavexKnownObjectWrapper, IZalsavexMeshWrapper
    {
        private readonly AlmetiaMesh mesh;
        internal AlmetiaMesh Mesh => mesh;
        public Guid? ParentObjectId => mesh.ContainerId;

        /// <summary>
        /// Counted from the current face collection on each read, so it follows changes to the
        /// mesh.
        /// </summary>
        public int FacesCount => mesh.Faces.Count;

        internal ZalsavexMeshWrapper(AlmetiaMesh mesh) : base(mesh)
        {
            this.mesh = mesh;
        }
    }
}
