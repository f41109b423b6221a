namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A set of sheets published together; its contained references are the sheet instances.
/// </summary>
public class DomainSheetSet : DomainAsset
{
}
