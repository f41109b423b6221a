/*
 * Stateless final signal reported when the import ends because the caller cancelled.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public class ImportCancelled : IProgress
{
  
}
