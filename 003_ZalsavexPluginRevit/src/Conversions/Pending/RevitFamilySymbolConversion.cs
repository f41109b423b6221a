using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Pending {
  /// <summary>
  /// Identity and version come from the symbol node. ZalsavexObjectId.Value throws if the node has no
  /// id yet.
  /// </summary>
  public class RevitFamilySymbolConversion : RevitElementConversion {
    public RevitFamilySymbolNode SymbolNode { get; }

    public RevitFamilySymbolConversion (
      RevitFamilySymbolNode symbolNode,
      DomainChangeType changeType,
      Revit3DConversionOptions conversionOptions,
      Guid parentZalsavexId
    )
      : base(
        symbolNode.ElementId,
        changeType,
        conversionOptions,
        symbolNode.ZalsavexObjectId.Value,
        parentZalsavexId,
        symbolNode.VersionGuid) {
      SymbolNode = symbolNode;
    }
  }
}
