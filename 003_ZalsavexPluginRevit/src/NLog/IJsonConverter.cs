/*
 * Writes a value as JSON into a StringBuilder and reports the outcome as a bool.
 */
using System.Text;

namespace NLog;

public interface IJsonConverter
{
  bool SerializeObject(object value, StringBuilder builder);
}
