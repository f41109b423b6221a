/*
 * Reads a message's component type tag from the Message extension in its protobuf descriptor
 * options, returning 0 when the options or the extension are missing. Relationship tags are read
 * from the same option.
 */
using Aextension = Zalsavex.Extension.V1;
using Google.Protobuf.Reflection;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class GrpcComponentTypeTagHelper
{
  public static int GetComponentTypeTag(MessageDescriptor descriptor)
  {
    var options = descriptor.GetOptions();
    if (options == null || !options.HasExtension(Aextension.OptionsExtensions.Message))
    {
        return 0;
    }

    var msgOpts = options.GetExtension(Aextension.OptionsExtensions.Message);

    return msgOpts.Component;
  }

  public static int GetRelationshipTypeTag(MessageDescriptor descriptor)
  {
    return GetComponentTypeTag(descriptor);
  }
}
