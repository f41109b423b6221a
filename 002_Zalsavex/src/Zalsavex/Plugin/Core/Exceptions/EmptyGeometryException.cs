/*
 * Conversion failure whose message reports the given id as having no geometry.
 */
namespace Zalsavex.Plugin.Core.Exceptions
{
    public class EmptyGeometryException: ConversionException
    {
        public EmptyGeometryException(string id) : base($"Object with id {id} has no geometry.")
        {
        }
    }
}
