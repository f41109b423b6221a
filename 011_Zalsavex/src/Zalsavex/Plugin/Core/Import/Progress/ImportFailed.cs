/*
 * Final signal carrying the innermost exception's message when an import fails.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public sealed class ImportFailed : IProgress
{
  public string Message { get; }

  public ImportFailed(string message)
  {
    Message = message;
  }
}
