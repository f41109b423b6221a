/*
 * Builds the protobuf file descriptor for the sketch-host schema once per process and binds it to
 * the C# types in this namespace. The static constructor decodes an embedded serialized descriptor
 * and resolves it against three imported descriptors from the geometry and extension namespaces.
 * It then registers two enums and eight message classes, each with its parser and property names.
 * The finished descriptor is exposed through a read-only property and is never reassigned
 * afterwards.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace Zalsavex.Data.Valneren.SketchHost.V1 {
  /// <summary>
  /// Holds no instance state; its whole job is done by the static constructor, which the runtime
  /// runs once before the first access to any static member.
  /// </summary>
  public static class SketchHostReflection {
    /// <summary>
    /// Assigned only in the static constructor, so it is never observed as null through the
    /// Descriptor property, because reading that property triggers initialization first.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor {
      // Callers share one descriptor instance; repeated reads return the same object.
      get { return descriptor; }
    }
    /// <summary>
    /// If building the descriptor throws, for example because the embedded bytes do not parse, the
    /// type initializer fails and every later use of this class throws TypeInitializationException.
    /// </summary>
    static SketchHostReflection() {
      // The Base64 text is split into fragments joined at run time and decoded into a serialized
      // descriptor; altering any fragment changes the schema or makes parsing fail.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ci9tb3RpZi9kYXRhL2ZkZS9za2V0Y2hfaG9zdC92MS9za2V0Y2hfaG9zdC5w",
            "cm90bxIdbW90aWYuZGF0YS5mZGUuc2tldGNoX2hvc3QudjEaJW1vdGlmL2Rh",
            "dGEvZ2VvbWV0cnkvdjEvZ2VvbWV0cnkucHJvdG8aIG1vdGlmL2V4dGVuc2lv",
            "bi92MS9vcHRpb25zLnByb3RvGiJtb3RpZi9leHRlbnNpb24vdjEvcmVmZXJl",
            "bmNlLnByb3RvIokCChhXYWxsT3BlbmluZ0hvc3RQbGFjZW1lbnQSUQoJZW1i",
            "ZWRkaW5nGAEgASgOMjMubW90aWYuZGF0YS5mZGUuc2tldGNoX2hvc3QudjEu",
            "V2FsbE9wZW5pbmdFbWJlZGRpbmdSCWVtYmVkZGluZxIXCgd0X3N0YXJ0GAIg",
            "ASgBUgZ0U3RhcnQSEwoFdF9lbmQYAyABKAFSBHRFbmQSHAoKcGVycF9taW5f",
            "bRgEIAEoAVIIcGVycE1pbk0SHAoKcGVycF9tYXhfbRgFIAEoAVIIcGVycE1h",
            "eE0SFQoGc2lsbF9tGAYgASgBUgVzaWxsTRIZCghoZWlnaHRfbRgHIAEoAVIH",
            "aGVpZ2h0TSLjAQoTU2tldGNoTG9vcEV4dHJ1c2lvbhJMCg9za2V0Y2hfZWxl",
            "bWVudHMYASADKAsyIy5tb3RpZi5leHRlbnNpb24udjEuRW50aXR5UmVmZXJl",
            "bmNlUg5za2V0Y2hFbGVtZW50cxIUCgVkZXB0aBgCIAEoAVIFZGVwdGgSIQoM",
            "c3RhcnRfb2Zmc2V0GAMgASgBUgtzdGFydE9mZnNldBI9CglkaXJlY3Rpb24Y",
            "BCABKAsyHy5tb3RpZi5kYXRhLmdlb21ldHJ5LnYxLlZlY3RvcjNSCWRpcmVj",
            "dGlvbjoG6lEDCJABIg4KBFNsYWI6BupRAwiRASIbChFTa2V0Y2hIb3N0ZWRT",
            "cGFjZToG6lEDCJIBIh0KE1NrZXRjaEhvc3RlZE9wZW5pbmc6BupRAwiTASLT",
            "AwoST3BlbmluZ1ZvaWRCaW5kaW5nEkwKD3NrZXRjaF9lbGVtZW50cxgBIAMo",
            "CzIjLm1vdGlmLmV4dGVuc2lvbi52MS5FbnRpdHlSZWZlcmVuY2VSDnNrZXRj",
            "aEVsZW1lbnRzEk4KEHNrZXRjaF9jb250YWluZXIYAiABKAsyIy5tb3RpZi5l",
            "eHRlbnNpb24udjEuRW50aXR5UmVmZXJlbmNlUg9za2V0Y2hDb250YWluZXIS",
            "PwoLYm91bmRhcnlfdXYYAyADKAsyHi5tb3RpZi5kYXRhLmdlb21ldHJ5LnYx",
            "LlBvaW50MlIKYm91bmRhcnlVdhIXCgdkZXB0aF9tGAQgASgBUgZkZXB0aE0S",
            "ZwoTd2FsbF9ob3N0X3BsYWNlbWVudBgFIAEoCzI3Lm1vdGlmLmRhdGEuZmRl",
            "LnNrZXRjaF9ob3N0LnYxLldhbGxPcGVuaW5nSG9zdFBsYWNlbWVudFIRd2Fs",
            "bEhvc3RQbGFjZW1lbnQSVAoNb3BlbmluZ19wbGFuZRgGIAEoDjIvLm1vdGlm",
            "LmRhdGEuZmRlLnNrZXRjaF9ob3N0LnYxLk9wZW5pbmdWb2lkUGxhbmVSDG9w",
            "ZW5pbmdQbGFuZToG6lEDCJQBIhUKC1dhbGxPcGVuaW5nOgbqUQMIlQEipgEK",
            "FFdhbGxPcGVuaW5nUGxhY2VtZW50Ei4KE3Bvc2l0aW9uX2Fsb25nX3dhbGwY",
            "ASABKAFSEXBvc2l0aW9uQWxvbmdXYWxsEiIKDXNpbGxfaGVpZ2h0X20YAiAB",
            "KAFSC3NpbGxIZWlnaHRNEhcKB3dpZHRoX20YAyABKAFSBndpZHRoTRIZCgho",
            "ZWlnaHRfbRgEIAEoAVIHaGVpZ2h0TToG6lEDCJYBKoUBChBPcGVuaW5nVm9p",
            "ZFBsYW5lEiIKHk9QRU5JTkdfVk9JRF9QTEFORV9VTlNQRUNJRklFRBAAEiYK",
            "Ik9QRU5JTkdfVk9JRF9QTEFORV9IT1JJWk9OVEFMX1BMQU4QARIlCiFPUEVO",
            "SU5HX1ZPSURfUExBTkVfV0FMTF9FTEVWQVRJT04QAiqUAQoUV2FsbE9wZW5p",
            "bmdFbWJlZGRpbmcSJgoiV0FMTF9PUEVOSU5HX0VNQkVERElOR19VTlNQRUNJ",
            "RklFRBAAEikKJVdBTExfT1BFTklOR19FTUJFRERJTkdfUExBTl9GT09UUFJJ",
            "TlQQARIpCiVXQUxMX09QRU5JTkdfRU1CRURESU5HX0VMRVZBVElPTl9GQUNF",
            "EAJiBnByb3RvMw=="));
      // Imports are passed as already-built descriptors, so reading them here forces the geometry,
      // options and reference reflection classes to initialize first. The first type array
      // registers the two enums, the null means no extensions, and the nested array maps message
      // classes in declaration order. Each entry carries that message's parser and its property
      // names in field order; entries with null names pass no property names.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor, global::Zalsavex.Extension.V1.OptionsReflection.Descriptor, global::Zalsavex.Extension.V1.ReferenceReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.OpeningVoidPlane), typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpeningEmbedding), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpeningHostPlacement), global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpeningHostPlacement.Parser, new[]{ "Embedding", "TStart", "TEnd", "PerpMinM", "PerpMaxM", "SillM", "HeightM" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.SketchLoopExtrusion), global::Zalsavex.Data.Valneren.SketchHost.V1.SketchLoopExtrusion.Parser, new[]{ "SketchElements", "Depth", "StartOffset", "Direction" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.Slab), global::Zalsavex.Data.Valneren.SketchHost.V1.Slab.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.SketchHostedSpace), global::Zalsavex.Data.Valneren.SketchHost.V1.SketchHostedSpace.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.SketchHostedOpening), global::Zalsavex.Data.Valneren.SketchHost.V1.SketchHostedOpening.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.OpeningVoidBinding), global::Zalsavex.Data.Valneren.SketchHost.V1.OpeningVoidBinding.Parser, new[]{ "SketchElements", "SketchContainer", "BoundaryUv", "DepthM", "WallHostPlacement", "OpeningPlane" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpening), global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpening.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpeningPlacement), global::Zalsavex.Data.Valneren.SketchHost.V1.WallOpeningPlacement.Parser, new[]{ "PositionAlongWall", "SillHeightM", "WidthM", "HeightM" }, null, null, null, null)
          }));
    }
  }
}
