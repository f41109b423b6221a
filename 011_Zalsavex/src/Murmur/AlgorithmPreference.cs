/*
 * Enumerates a preference among Auto, X64 and X86 variants, numbered zero to two.
 */
namespace Murmur
{
    public enum AlgorithmPreference
    {
        Auto = 0,
        X64 = 1,
        X86 = 2
    }
}
