/*
 * Base wrapper for objects with an id: it passes the object to the general object wrapper for
 * metadata and keeps the id-bearing view of it to expose ObjectId.
 */
using System;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexKnownObjectWrapper : ZalsavexObjectWrapper, IZalsavexKnownObjectWrapper
    {
        readonly IKnownAlmetiaObject almetiaObj;
        internal IKnownAlmetiaObject AlmetiaObject => almetiaObj;
        /// <summary>
        /// Read live on each access, and throws if the wrapped object is null.
        /// </summary>
        public Guid ObjectId => almetiaObj.ObjectId;

        internal ZalsavexKnownObjectWrapper(IKnownAlmetiaObject almetiaObject) : base(almetiaObject)
        {
            almetiaObj = almetiaObject;
        }
    }
}
