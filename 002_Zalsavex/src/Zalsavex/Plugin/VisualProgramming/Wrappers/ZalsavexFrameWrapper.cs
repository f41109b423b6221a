/*
 * Wraps a frame as a known object, exposing its name, size, parent id and the ids of the objects
 * it holds.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Linq;


namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexFrameWrapper : ZalsavexKnownObjectWrapper, IZalsavexFrameWrapper
    {
        readonly Frame frame;
        internal Frame Frame => frame;
        public string Name => frame.Name;
        public double Height => frame.Height;
        public double Width => frame.Width;
        

        public Guid? ParentObjectId => frame.ParentObjectId;
        /// <summary>
        /// Null when the frame has no object list. Each entry that is not an AlmetiaReference
        /// becomes a null id, so the list keeps the frame's count and order. The list is built anew
        /// on each read.
        /// </summary>
        public List<Guid?>? ChildObjectGuids => frame.AlmetiaObjects?.Select(q => (q as AlmetiaReference)?.ObjectId).ToList();

        internal ZalsavexFrameWrapper(Frame frame) : base(frame)
        {
            this.frame = frame;
        }
    }
}
