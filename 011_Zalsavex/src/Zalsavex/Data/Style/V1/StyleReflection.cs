#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Style.V1 {

  /// <summary>Holder for reflection information generated from zalsavex/data/style/v1/style.proto</summary>
  public static class StyleReflection {

    #region Descriptor
    /// <summary>Cached reflection information for the .proto file.</summary>
    public static pbr::FileDescriptor Descriptor {
      // The runtime runs the static constructor before this getter's first access, so callers see
      // the fully linked descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only once, in the static constructor, and never changed afterwards.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Any exception thrown while decoding or linking surfaces as a TypeInitializationException,
    /// and the class stays unusable for the rest of the process.
    /// </summary>
    static StyleReflection() {
      // The Base64 text holds a serialized FileDescriptorProto split into chunks, so the chunks
      // must stay in this order and unchanged, or the decoded bytes no longer parse.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch9tb3RpZi9kYXRhL3N0eWxlL3YxL3N0eWxlLnByb3RvEhNtb3RpZi5kYXRh",
            "LnN0eWxlLnYxGhtidWYvdmFsaWRhdGUvdmFsaWRhdGUucHJvdG8aIG1vdGlm",
            "L2V4dGVuc2lvbi92MS9vcHRpb25zLnByb3RvIqgCCgVDb2xvchI1CgRzcmdi",
            "GAEgASgLMh8ubW90aWYuZGF0YS5zdHlsZS52MS5Db2xvci5TcmdiSABSBHNy",
            "Z2ISRQoKbGluZWFyX3JnYhgCIAEoCzIkLm1vdGlmLmRhdGEuc3R5bGUudjEu",
            "Q29sb3IuTGluZWFyUmdiSABSCWxpbmVhclJnYhpCCgRTcmdiEhAKA3JlZBgB",
            "IAEoDVIDcmVkEhQKBWdyZWVuGAIgASgNUgVncmVlbhISCgRibHVlGAMgASgN",
            "UgRibHVlGkcKCUxpbmVhclJnYhIQCgNyZWQYASABKAJSA3JlZBIUCgVncmVl",
            "bhgCIAEoAlIFZ3JlZW4SEgoEYmx1ZRgDIAEoAlIEYmx1ZToF6lECCCFCDQoE",
            "ZGF0YRIFukgCCAEiNwoHT3BhY2l0eRIlCgV2YWx1ZRgBIAEoAkIPukgMCgod",
            "AACAPy0AAAAAUgV2YWx1ZToF6lECCCIiyAEKCUxpbmVTdHlsZRIUCgV3aWR0",
            "aBgBIAEoAlIFd2lkdGgSHgoIcGVuX3NpemUYAiABKA1IAVIHcGVuU2l6ZYgB",
            "ARIhCgtwYXR0ZXJuX3JlZhgDIAEoCUgAUgpwYXR0ZXJuUmVmEkMKC3BhdHRl",
            "cm5fZGVmGAQgASgLMiAubW90aWYuZGF0YS5zdHlsZS52MS5MaW5lUGF0dGVy",
            "bkgAUgpwYXR0ZXJuRGVmOgXqUQIIOUIJCgdwYXR0ZXJuQgsKCV9wZW5fc2l6",
            "ZSJSCgtMaW5lUGF0dGVybhJDCghlbGVtZW50cxgBIAMoCzInLm1vdGlmLmRh",
            "dGEuc3R5bGUudjEuTGluZVBhdHRlcm5FbGVtZW50UghlbGVtZW50cyK0AQoS",
            "TGluZVBhdHRlcm5FbGVtZW50EiAKBGRhc2gYASABKAJCCrpIBwoFJQAAAABI",
            "AFIEZGFzaBIiCgVzcGFjZRgCIAEoAkIKukgHCgUlAAAAAEgAUgVzcGFjZRI/",
            "CgNkb3QYAyABKAsyKy5tb3RpZi5kYXRhLnN0eWxlLnYxLkxpbmVQYXR0ZXJu",
            "RWxlbWVudC5Eb3RIAFIDZG90GgUKA0RvdEIQCgdlbGVtZW50EgW6SAIIASI/",
            "CgRGb250EhYKBmZhbWlseRgBIAEoCVIGZmFtaWx5Eh8KC3N0eWxlX2ZsYWdz",
            "GAIgASgNUgpzdHlsZUZsYWdzYgZwcm90bzM="));
      // The dependency array must supply the descriptors that the bytes import, and the nested
      // type-info list must follow the order in which the messages are declared in the bytes. Each
      // entry pairs a message with its parser, its field property names and its oneof names; for
      // example, Color's fields Srgb and LinearRgb map to the oneof Data.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Buf.Validate.ValidateReflection.Descriptor, global::Zalsavex.Extension.V1.OptionsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.Color), global::Zalsavex.Data.Style.V1.Color.Parser, new[]{ "Srgb", "LinearRgb" }, new[]{ "Data" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.Color.Types.Srgb), global::Zalsavex.Data.Style.V1.Color.Types.Srgb.Parser, new[]{ "Red", "Green", "Blue" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.Color.Types.LinearRgb), global::Zalsavex.Data.Style.V1.Color.Types.LinearRgb.Parser, new[]{ "Red", "Green", "Blue" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.Opacity), global::Zalsavex.Data.Style.V1.Opacity.Parser, new[]{ "Value" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.LineStyle), global::Zalsavex.Data.Style.V1.LineStyle.Parser, new[]{ "Width", "PenSize", "PatternRef", "PatternDef" }, new[]{ "Pattern", "PenSize" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.LinePattern), global::Zalsavex.Data.Style.V1.LinePattern.Parser, new[]{ "Elements" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.LinePatternElement), global::Zalsavex.Data.Style.V1.LinePatternElement.Parser, new[]{ "Dash", "Space", "Dot" }, new[]{ "Element" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.LinePatternElement.Types.Dot), global::Zalsavex.Data.Style.V1.LinePatternElement.Types.Dot.Parser, null, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Style.V1.Font), global::Zalsavex.Data.Style.V1.Font.Parser, new[]{ "Family", "StyleFlags" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
