/*
 * Enumerates two algorithm kinds: Murmur32 as zero and Murmur128 as one.
 */
namespace Murmur
{
    public enum AlgorithmType
    {
        Murmur32 = 0,
        Murmur128 = 1
    }
}
