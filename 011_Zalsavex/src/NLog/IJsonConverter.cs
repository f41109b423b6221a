/*
 * Declares one member that serializes an object by appending to a caller-supplied StringBuilder
 * and returns a bool.
 */
using System.Text;

namespace NLog
{
    public interface IJsonConverter
    {
        bool SerializeObject(object value, StringBuilder builder);
    }
}
