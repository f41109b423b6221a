namespace Zalsavex.Plugin.Core.Import.Progress;

/// <summary>
/// A step of an import that <see cref="ProgressReporter"/> hands to its subscriber.
/// </summary>
public interface IProgress
{
}
