/*
 * Gives an extracted object a name that is set only at initialization.
 */
namespace Zalsavex.Plugin.Rhino.Extracting
{
    public interface IExtractedNamedObject
    {
        string Name { get; init; }
    }
}
