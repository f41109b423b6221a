using Zalsavex.Plugin.Revit.Extracting;
using System;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

/// <summary>
/// Base interface for extractors that can handle a specific type
/// </summary>
public interface IExtractor
{
  /// <summary>
  /// Gets the Revit type this extractor can handle
  /// </summary>
  Type HandledType { get; }
  
  /// <summary>
  /// Order among extractors handling the same type
  /// </summary>
  int WithinSameTypeOrder { get; }
  
  /// <summary>
  /// Determines if this extractor can process the given element
  /// </summary>
  /// <param name="element">Element to check</param>
  /// <param name="ctx">Extractor context</param>
  /// <returns>True if this extractor can handle the element</returns>
  bool IsMatch(object element, ExtractorContext ctx);

  /// <summary>
  /// Extracts data from an element
  /// </summary>
  /// <param name="element">Element to extract from</param>
  /// <param name="extracted">Writer used to register extracted nodes</param>
  /// <param name="ctx">Extractor context</param>
  /// <param name="args">Optional arguments specific to the extractor</param>
  void Extract(object element, IExtractedNodesWriter extracted, ExtractorContext ctx, object? args = null);
}

/// <summary>
/// Generic version of IExtractor with type safety
/// </summary>
/// <typeparam name="T">Type of element this extractor handles</typeparam>
/// <typeparam name="TArgs">Type of arguments this extractor expects</typeparam>
public interface IExtractor<in T, in TArgs>: IExtractor
  where TArgs : ExtractorArguments
{
  /// <summary>
  /// Determines if this extractor can process the given element
  /// </summary>
  /// <param name="element">Element to check</param>
  /// <param name="ctx">Extractor context</param>
  /// <returns>True if this extractor can handle the element</returns>
  bool IsMatch(T element, ExtractorContext ctx);
  
  /// <summary>
  /// Extracts data from an element
  /// </summary>
  void Extract(T element, IExtractedNodesWriter extracted, ExtractorContext ctx, TArgs args);
}
