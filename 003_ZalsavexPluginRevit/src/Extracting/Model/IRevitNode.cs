/*
 * Revit-side node that adds a name, an element id and an optional parent object id to IDataNode,
 * and excludes the live Element from JSON serialization.
 */
using System;
using System.Text.Json.Serialization;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

public interface IRevitNode : IDataNode
{
  string Name { get; }
  ElementId ElementId { get; set; }
  Guid? ZalsavexParentObjectId { get; }
  
  [JsonIgnore]
  Element? Element { get; set; }
}
