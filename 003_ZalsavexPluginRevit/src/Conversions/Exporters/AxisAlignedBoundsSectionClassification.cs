/*
 * Classifies an axis-aligned bounding box against a section: fully outside, fully inside, or cut
 * through.
 */
using System.Text.Json;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal enum AxisAlignedBoundsSectionClassification
{
  Outside,
  Inside,
  Cut,
}
