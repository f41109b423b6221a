/*
 * Holds four preset System.Text.Json option sets, each built once in a static initializer and
 * returned as the same instance on every access.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalsavex.Plugin.Core.Serialization;

/// <summary>
/// System.Text.Json freezes an options instance after its first use, so setting properties on these
/// shared instances afterwards throws.
/// </summary>
internal static class CoreJsonSerializerOptions
{
    /// <summary>
    /// Writes "ProjectId" as "projectId", omits properties whose value is null, and emits compact
    /// output without whitespace.
    /// </summary>
    internal static JsonSerializerOptions CamelCaseIgnoreNullNoIndent { get; } = new()
                                                                                    {
                                                                                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                                                                                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                                                                                        WriteIndented = false
                                                                                    };

    /// <summary>
    /// Matches property names regardless of case when reading; names are written as declared.
    /// </summary>
    internal static JsonSerializerOptions CaseInsensitive { get; } = new()
                                                                        {
                                                                            PropertyNameCaseInsensitive = true
                                                                        };

    /// <summary>
    /// Pretty-prints output; names keep their declared casing and null values are still written.
    /// </summary>
    internal static JsonSerializerOptions Indented { get; } = new()
                                                                {
                                                                    WriteIndented = true,
                                                                };

    /// <summary>
    /// Writes camelCase names and reads names in any casing, so JSON written with it reads back
    /// with either casing.
    /// </summary>
    internal static JsonSerializerOptions CamelCaseCaseInsensitive { get; } = new()
                                                                                {
                                                                                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                                                                                    PropertyNameCaseInsensitive = true
                                                                                };
}
