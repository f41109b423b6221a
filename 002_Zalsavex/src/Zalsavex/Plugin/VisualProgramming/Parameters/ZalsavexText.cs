/*
 * Wraps a text object, passing through its content, width and parent id, and turning each style
 * wrapper into a ZalsavexTextStyle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexText : ZalsavexObjectWithId
    {
        private readonly IZalsavexTextWrapper zalsavexText;

        internal IZalsavexTextWrapper ZalsavexTextImpl => zalsavexText;

        /// <summary>
        /// Builds a new list of new style objects on every read, so repeated reads allocate again
        /// and return different instances.
        /// </summary>
        public List<ZalsavexTextStyle> TextStyles =>
            zalsavexText.TextStyles
                .Select(wrapper => new ZalsavexTextStyle(wrapper))
                .ToList();

        public double Width => zalsavexText.Width;

        public Guid? ParentObjectId => zalsavexText.ParentObjectId;

        public string Content => zalsavexText.Content;

        public ZalsavexText(
            IZalsavexTextWrapper zalsavexText, ZalsavexProject project)
            : base(zalsavexText, project)
        {
            this.zalsavexText = zalsavexText;
        }

        /// <summary>
        /// A null creator leaves a double space before the id.
        /// </summary>
        public override string ToString() =>
            $"Text: \"{Content}\" {CreatedBy} {ObjectId}";
    }
}
