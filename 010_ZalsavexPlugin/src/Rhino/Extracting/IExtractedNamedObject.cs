/*
 * Extracted item carrying a name that can be assigned only during initialization.
 */
namespace Zalsavex.Plugin.Rhino.Extracting;

public interface IExtractedNamedObject
{
    string Name { get; init; }
}
