/*
 * Hands out increasing ids from 2,000,000,000; Interlocked makes each increment atomic.
 */
namespace Zalsavex.Plugin.Revit.Conversions;

public sealed class RevitSyntheticElementIdGenerator
{
    private const long StartValue = 2_000_000_000L;
    private long current = StartValue - 1;

    public long Next() => Interlocked.Increment(ref current);
}
