using Almetia.Core.Model;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// The kinds of server resource that deletion notifications name, with the server's object type
/// codes (DomainDeletedObject.DeletedObjectType).
/// </summary>
public enum ResourceType : uint
{
    Board = AlmetiaObjectType.Board,
    ThreeDModelDynamic = AlmetiaObjectType.ThreeDModelDynamicAsset,
    SheetSetDynamic = AlmetiaObjectType.SheetSet,
}
