using System;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Defines version of cache. Used to determine the correct write and get data methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class CacheVersionAttribute : Attribute
    {
        /// <summary>
        /// Each versioned reader needs a distinct number, or the choice between two equal versions
        /// follows reflection order.
        /// </summary>
        public int CacheVersion { get; private set; }

        public CacheVersionAttribute(int version)
        {
            CacheVersion = version;
        }
    }
}
