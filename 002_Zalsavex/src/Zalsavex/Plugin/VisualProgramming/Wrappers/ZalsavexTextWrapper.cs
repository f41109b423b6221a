/*
 * Wraps a text object as a known object, exposing its width, parent id, content and style list.
 */
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexTextWrapper : ZalsavexKnownObjectWrapper, IZalsavexTextWrapper
    {
        readonly TextObject textObject;
        internal TextObject TextObject => textObject;
        public double Width => textObject.Width;
        public Guid? ParentObjectId => textObject.ParentObjectId;
        public string Content => textObject.Content;


        /// <summary>
        /// Keeps only the entries that are TextComponent and wraps each in a new style wrapper, in
        /// order. A null style list yields an empty list rather than null, and the list is rebuilt
        /// on every read.
        /// </summary>
        public List<IZalsavexTextStyleWrapper> TextStyles => 
            textObject.Styles!=null ? textObject.Styles.OfType<TextComponent>().Select(q => (IZalsavexTextStyleWrapper) new ZalsavexTextStyleWrapper(q)).ToList() : new List<IZalsavexTextStyleWrapper>();


        internal ZalsavexTextWrapper(TextObject textObject) : base(textObject)
        {
            this.textObject = textObject;
        }
    }
}
