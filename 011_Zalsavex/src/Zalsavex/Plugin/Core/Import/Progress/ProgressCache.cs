/*
 * Holds one shared instance per progress type, created once per closed generic type.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public static class ProgressCache<T> where T : IProgress, new()
{
  public static readonly T Default = new T();
}
