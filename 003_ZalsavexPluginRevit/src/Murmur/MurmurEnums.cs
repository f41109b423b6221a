/*
 * Selects the Murmur hash width and whether the x64 or x86 variant is used; Auto is the zero
 * default.
 */
namespace Murmur;

public enum AlgorithmPreference
{
  Auto = 0,
  X64 = 1,
  X86 = 2,
}

public enum AlgorithmType
{
  Murmur32 = 0,
  Murmur128 = 1,
}
