/*
 * Root wrapper that exposes the creation and modification metadata and the property map of any
 * object, reading them from the object on each access.
 */
using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Almetia.UserManagement.Common.Model;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexObjectWrapper : IZalsavexObjectWrapper
    {
        readonly IAlmetiaObject almetiaObject;
        
        internal IAlmetiaObject Value => almetiaObject;
        
        /// <summary>
        /// The null-conditional reads mean that a missing object or creating user yields null
        /// instead of throwing.
        /// </summary>
        public string? CreatedBy => almetiaObject?.CreatedByUser?.DisplayName;
        public DateTime? CreatedTimestamp => almetiaObject?.CreatedTimestamp;
        public DateTime? ModifiedTimestamp => almetiaObject?.ModifiedTimestamp;
        public Dictionary<string, string>? Properties => almetiaObject?.Properties;
        /// <summary>
        /// Uses the user's ToString, unlike CreatedBy, which takes the display name.
        /// </summary>
        public string? ModifiedByUser => almetiaObject?.ModifiedByUser?.ToString();

        internal ZalsavexObjectWrapper(IAlmetiaObject almetiaObject)
        {
            this.almetiaObject = almetiaObject;
        }
    }
}
