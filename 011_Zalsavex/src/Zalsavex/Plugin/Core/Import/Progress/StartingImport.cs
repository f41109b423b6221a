namespace Zalsavex.Plugin.Core.Import.Progress;

/// <summary>
/// Carries no data, so one cached instance serves every report.
/// </summary>
public class StartingImport : IProgress
{
  
}
