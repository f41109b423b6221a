/*
 * Root of the parameter types: it holds one object wrapper and reads creator, timestamps,
 * properties and last editor from it on demand.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexObject
    {
        private readonly IZalsavexObjectWrapper zalsavexObject;
        internal IZalsavexObjectWrapper ZalsavexObjectImpl => zalsavexObject;

        /// <summary>
        /// Every property here reads through the null-conditional operator, so a null wrapper makes
        /// each of them return null instead of throwing.
        /// </summary>
        public string? CreatedBy => zalsavexObject?.CreatedBy;

        public DateTime? CreatedTimestamp => zalsavexObject?.CreatedTimestamp;

        public DateTime? ModifiedTimestamp => zalsavexObject?.ModifiedTimestamp;

        public Dictionary<string, string> Properties => zalsavexObject?.Properties;

        public string? ModifiedByUser => zalsavexObject?.ModifiedByUser?.ToString();

        public ZalsavexObject(IZalsavexObjectWrapper obj)
        {
            zalsavexObject = obj;
        }

        public override string ToString() => "ZalsavexObject: " + CreatedBy?.ToString();
    }
}
