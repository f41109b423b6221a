/*
 * Stateless signal reported as soon as the caller's cancellation token is cancelled.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public class CancellingImport : IProgress
{
  
}
