using System.IO;
using System.Text.Json;
using Zalsavex.Plugin.Diagnostics;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Extracting;

/// <summary>
/// Save Revit Elements as json to a particular path.
/// </summary>
/// <remarks>
/// This operation completes this step:
/// 1. [ExtractingCommand.Execute] Revit root node collected from various sources in Revit.  (<see cref="RevitMainDocumentNode"/>)
/// 2. [ExtractingCommand.Execute] Serialize to json so that this tree can be compared with a baseline (<see cref="ExtractedTreeSerializer.SerializeToJson"/>)
/// 3. [MDE.VerifyModelContent] Json data is referenced by MDE.
/// </remarks> 
internal static class ExtractedTreeSerializer
{
    /// <summary>
    /// One shared options instance, so the converters and the metadata cache are built only once
    /// per process.
    /// </summary>
    private static readonly JsonSerializerOptions jsonSerializerOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new ElementIdJsonConverter(),
            new RevitNodeJsonConverter()
        }
    };

    public static void SerializeToJson(string path, IRevitNode rootNode, PerfTracer? perfTracer)
    {
        using (perfTracer?.Scope("SerializeExtractedToJson"))
        {
            // Builds the whole tree as one string before writing, so the full JSON is held in
            // memory; the write replaces any existing file at the path.
            string json = JsonSerializer.Serialize(rootNode, jsonSerializerOptions);
            File.WriteAllText(path, json);
        }
    }
}
