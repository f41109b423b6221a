/*
 * Stateless final signal reported after a completed import and its final counts.
 */
namespace Zalsavex.Plugin.Core.Import.Progress;

public class ImportFinished : IProgress
{

}
