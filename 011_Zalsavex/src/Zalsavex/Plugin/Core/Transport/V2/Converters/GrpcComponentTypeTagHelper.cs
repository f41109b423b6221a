using Google.Protobuf.Reflection;
using Zalsavex.Extension.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
  /// <summary>
  /// Extracts the ComponentTypeTag from <c>ZalsavexMessageOptions</c> on a proto message descriptor.
  /// </summary>
  public static class GrpcComponentTypeTagHelper
  {
    public static int GetComponentTypeTag(MessageDescriptor descriptor)
    {
      // A message with no Zalsavex option gives 0, which callers must read as "no tag".
      var options = descriptor.GetOptions();
      if (options == null || !options.HasExtension(OptionsExtensions.Message))
      {
        return 0;
      }

      return options.GetExtension(OptionsExtensions.Message).Component;
    }

    /// <summary>
    /// Relationship tags come from the same message option as component tags.
    /// </summary>
    public static int GetRelationshipTypeTag(MessageDescriptor descriptor)
    {
      return GetComponentTypeTag(descriptor);
    }
  }
}
