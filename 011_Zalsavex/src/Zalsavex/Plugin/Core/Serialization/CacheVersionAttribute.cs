using System;

namespace Zalsavex.Plugin.Core.Serialization
{
    /// <summary>
    /// Apply to a private or protected or internal method to have it invoked at deserialization.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public sealed class CacheVersionAttribute : Attribute
    {
        /// <summary>
        /// The version of the data being read in, used to determine whether the method should be called.
        /// </summary>
        public int CacheVersion { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheVersionAttribute"/> class.
        /// </summary>
        public CacheVersionAttribute(int version)
        {
            // Marked methods are compared with the data's CacheVersion, and the highest one not
            // above it is the only one run.
            CacheVersion = version;
        }
    }
}
