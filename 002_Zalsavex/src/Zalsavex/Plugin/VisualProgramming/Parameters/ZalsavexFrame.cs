/*
 * Wraps a frame, passing its name, size, parent id and child ids straight through from the frame
 * wrapper on every read.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Collections.Generic;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexFrame : ZalsavexObjectWithId
    {
        private readonly IZalsavexFrameWrapper zalsavexFrame;

        internal IZalsavexFrameWrapper ZalsavexFrameImpl => zalsavexFrame;

        public string Name => zalsavexFrame.Name;

        public double Height => zalsavexFrame.Height;

        public double Width => zalsavexFrame.Width;

        public Guid? ParentObjectId => zalsavexFrame.ParentObjectId;

        public List<Guid?> ChildObjectGuids => zalsavexFrame.ChildObjectGuids;

        public ZalsavexFrame(
            IZalsavexFrameWrapper zalsavexFrame,
            ZalsavexProject project)
            : base(zalsavexFrame, project)
        {
            this.zalsavexFrame = zalsavexFrame;
        }

        /// <summary>
        /// Null values interpolate as empty text, so a frame with no creator prints with two spaces
        /// before the id, e.g. Frame: "A" followed by two spaces and the id.
        /// </summary>
        public override string ToString() =>
            $"Frame: \"{Name}\" {CreatedBy} {ObjectId}";
    }
}
