/*
 * Holds the cache version that is passed to deserialization calls.
 */
using Almetia.Core.Model;
using Almetia.CacheFormat.WriteOrReadHandlers;

namespace Zalsavex.Plugin.Core.Serialization
{
    public class DeserializationArguments
    {
        public int CacheVersion { get; set; }
    }
}
