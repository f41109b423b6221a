using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Model;
using Zalsavex.Plugin.Revit.Models;
using System.Collections.Immutable;

namespace Zalsavex.Plugin.Revit.Streaming;

/// <summary>
/// Represents stream task delta creation options.
/// </summary>
/// <param name="documentNode">Document node</param>
/// <param name="lastDocumentNode">Previous document node</param>
/// <param name="documentState">Document state</param>
/// <param name="fingerprintValidationOptions">Fingerprint validation options</param>
/// <param name="extractionFilter">Extraction filters</param>
/// <param name="modifiedElements">Element IDs of modified elements</param>
/// <param name="categoriesStateDiff">Project categories state diff</param>
internal class StreamTaskDeltaCreationOptions(
  RevitMainDocumentNode documentNode,
  RevitMainDocumentNode lastDocumentNode,
  DocumentState documentState,
  FingerprintValidationOptions fingerprintValidationOptions,
  ExtractionFilter extractionFilter,
  ImmutableHashSet<ElementId> modifiedElements,
  CategoriesStateDiff? categoriesStateDiff = null)
  : StreamTaskCreationOptions(
      documentNode,
      documentState,
      fingerprintValidationOptions,
      extractionFilter,
      modifiedElements,
      categoriesStateDiff
    ) {
  /// <summary>
  /// The document node from the previous run, kept so this delta can be compared with it.
  /// </summary>
  public RevitMainDocumentNode LastDocumentNode { get; } = lastDocumentNode;

  /// <summary>
  /// Also passed to the base options; it is kept here so code handling deltas can read it directly.
  /// </summary>
  public DocumentState DocumentState { get; } = documentState;
}
