/*
 * Builds the reflection descriptor for a schema of spatial records once per process and exposes it
 * through a read-only property. The static constructor decodes an embedded base64 blob into
 * serialized descriptor bytes. It passes them to the library together with three dependency
 * descriptors and a table of .NET types. The library then links each schema message and enum to
 * its class, parser and properties.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Valneren.Spatial.V1 {

  /// <summary>Holder for reflection information generated from zalsavex/data/valneren/spatial/v1/spatial.proto</summary>
  public static class SpatialReflection {

    #region Descriptor
    /// <summary>File descriptor for zalsavex/data/valneren/spatial/v1/spatial.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property first runs the static constructor, so callers get the built
      // descriptor without any setup call.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only in the static constructor; the runtime runs that constructor once, so all
    /// readers share one instance.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// If decoding or building fails here, the runtime raises TypeInitializationException, and
    /// every later access to this class fails too.
    /// </summary>
    static SpatialReflection() {
      // Joins the pieces into one base64 string and decodes it to the serialized file descriptor;
      // the pieces only split the text and mean nothing on their own.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Cidtb3RpZi9kYXRhL2ZkZS9zcGF0aWFsL3YxL3NwYXRpYWwucHJvdG8SGW1v",
            "dGlmLmRhdGEuZmRlLnNwYXRpYWwudjEaG2J1Zi92YWxpZGF0ZS92YWxpZGF0",
            "ZS5wcm90bxogbW90aWYvZXh0ZW5zaW9uL3YxL29wdGlvbnMucHJvdG8aIm1v",
            "dGlmL2V4dGVuc2lvbi92MS9yZWZlcmVuY2UucHJvdG8iNwoPUGxhbkZvb3Rw",
            "cmludDJEEhIKA3drYhgBIAEoDEgAUgN3a2I6BepRAghKQgkKB3BheWxvYWQi",
            "jgIKDEltcG9ydGVkUm9vbRIrCg9yZXZpdF91bmlxdWVfaWQYASABKAlIAFIN",
            "cmV2aXRVbmlxdWVJZIgBARIbCgZudW1iZXIYAiABKAlIAVIGbnVtYmVyiAEB",
            "EhcKBG5hbWUYAyABKAlIAlIEbmFtZYgBARI5CgVsZXZlbBgEIAEoCzIjLm1v",
            "dGlmLmV4dGVuc2lvbi52MS5FbnRpdHlSZWZlcmVuY2VSBWxldmVsEiIKCnJl",
            "dml0X2FyZWEYBSABKAFIA1IJcmV2aXRBcmVhiAEBOgXqUQIIS0ISChBfcmV2",
            "aXRfdW5pcXVlX2lkQgkKB19udW1iZXJCBwoFX25hbWVCDQoLX3Jldml0X2Fy",
            "ZWEiwAQKCUJvdW5kZWRCeRJUCg9zcGF0aWFsX2VsZW1lbnQYASABKAsyIy5t",
            "b3RpZi5leHRlbnNpb24udjEuRW50aXR5UmVmZXJlbmNlQga6SAPIAQFSDnNw",
            "YXRpYWxFbGVtZW50ElYKEGJvdW5kaW5nX2VsZW1lbnQYAiABKAsyIy5tb3Rp",
            "Zi5leHRlbnNpb24udjEuRW50aXR5UmVmZXJlbmNlQga6SAPIAQFSD2JvdW5k",
            "aW5nRWxlbWVudBJKCg5saW5rZWRfZWxlbWVudBgDIAEoCzIjLm1vdGlmLmV4",
            "dGVuc2lvbi52MS5FbnRpdHlSZWZlcmVuY2VSDWxpbmtlZEVsZW1lbnQSTAoN",
            "dG9wb2xvZ3lfa2luZBgEIAEoDjInLm1vdGlmLmRhdGEuZmRlLnNwYXRpYWwu",
            "djEuVG9wb2xvZ3lLaW5kUgx0b3BvbG9neUtpbmQSKQoOYXJlYV9zY2hlbWVf",
            "aWQYBSABKAxIAFIMYXJlYVNjaGVtZUlkiAEBEh0KCmxvb3BfaW5kZXgYBiAB",
            "KA1SCWxvb3BJbmRleBIjCg1zZWdtZW50X2luZGV4GAcgASgNUgxzZWdtZW50",
            "SW5kZXgSYgoVYm91bmRpbmdfZWxlbWVudF9raW5kGAggASgOMi4ubW90aWYu",
            "ZGF0YS5mZGUuc3BhdGlhbC52MS5Cb3VuZGluZ0VsZW1lbnRLaW5kUhNib3Vu",
            "ZGluZ0VsZW1lbnRLaW5kOgXqUQIITEIRCg9fYXJlYV9zY2hlbWVfaWQixAQK",
            "BlBvcnRhbBJUCg9vcGVuaW5nX2VsZW1lbnQYASABKAsyIy5tb3RpZi5leHRl",
            "bnNpb24udjEuRW50aXR5UmVmZXJlbmNlQga6SAPIAQFSDm9wZW5pbmdFbGVt",
            "ZW50ElUKFGZyb21fc3BhdGlhbF9lbGVtZW50GAIgASgLMiMubW90aWYuZXh0",
            "ZW5zaW9uLnYxLkVudGl0eVJlZmVyZW5jZVISZnJvbVNwYXRpYWxFbGVtZW50",
            "ElEKEnRvX3NwYXRpYWxfZWxlbWVudBgDIAEoCzIjLm1vdGlmLmV4dGVuc2lv",
            "bi52MS5FbnRpdHlSZWZlcmVuY2VSEHRvU3BhdGlhbEVsZW1lbnQSQAoJaG9z",
            "dF93YWxsGAQgASgLMiMubW90aWYuZXh0ZW5zaW9uLnYxLkVudGl0eVJlZmVy",
            "ZW5jZVIIaG9zdFdhbGwSTAoNdG9wb2xvZ3lfa2luZBgFIAEoDjInLm1vdGlm",
            "LmRhdGEuZmRlLnNwYXRpYWwudjEuVG9wb2xvZ3lLaW5kUgx0b3BvbG9neUtp",
            "bmQSOQoFbGV2ZWwYBiABKAsyIy5tb3RpZi5leHRlbnNpb24udjEuRW50aXR5",
            "UmVmZXJlbmNlUgVsZXZlbBIlCgxob3N0X3N0YXJ0X20YByABKAFIAFIKaG9z",
            "dFN0YXJ0TYgBARIhCgpob3N0X2VuZF9tGAggASgBSAFSCGhvc3RFbmRNiAEB",
            "OgXqUQIITUIPCg1faG9zdF9zdGFydF9tQg0KC19ob3N0X2VuZF9tKnYKDFRv",
            "cG9sb2d5S2luZBIdChlUT1BPTE9HWV9LSU5EX1VOU1BFQ0lGSUVEEAASFgoS",
            "VE9QT0xPR1lfS0lORF9ST09NEAESFwoTVE9QT0xPR1lfS0lORF9TUEFDRRAC",
            "EhYKElRPUE9MT0dZX0tJTkRfQVJFQRADKukBChNCb3VuZGluZ0VsZW1lbnRL",
            "aW5kEiUKIUJPVU5ESU5HX0VMRU1FTlRfS0lORF9VTlNQRUNJRklFRBAAEicK",
            "I0JPVU5ESU5HX0VMRU1FTlRfS0lORF9QSFlTSUNBTF9XQUxMEAESKQolQk9V",
            "TkRJTkdfRUxFTUVOVF9LSU5EX1BIWVNJQ0FMX0NPTFVNThACEikKJUJPVU5E",
            "SU5HX0VMRU1FTlRfS0lORF9TRVBBUkFUSU9OX0xJTkUQAxIsCihCT1VORElO",
            "R19FTEVNRU5UX0tJTkRfQVJFQV9CT1VOREFSWV9MSU5FEARiBnByb3RvMw=="));
      // Reading each dependency's Descriptor runs that class's own initializer first. The type
      // table lists two enums and four messages. Each message entry gives its parser, its property
      // names and the names of its oneofs, such as Payload for PlanFootprint2D and four for
      // ImportedRoom. The property names must line up with the schema's fields in order.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Buf.Validate.ValidateReflection.Descriptor, global::Zalsavex.Extension.V1.OptionsReflection.Descriptor, global::Zalsavex.Extension.V1.ReferenceReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zalsavex.Data.Valneren.Spatial.V1.TopologyKind), typeof(global::Zalsavex.Data.Valneren.Spatial.V1.BoundingElementKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.Spatial.V1.PlanFootprint2D), global::Zalsavex.Data.Valneren.Spatial.V1.PlanFootprint2D.Parser, new[]{ "Wkb" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.Spatial.V1.ImportedRoom), global::Zalsavex.Data.Valneren.Spatial.V1.ImportedRoom.Parser, new[]{ "RevitUniqueId", "Number", "Name", "Level", "RevitArea" }, new[]{ "RevitUniqueId", "Number", "Name", "RevitArea" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.Spatial.V1.BoundedBy), global::Zalsavex.Data.Valneren.Spatial.V1.BoundedBy.Parser, new[]{ "SpatialElement", "BoundingElement", "LinkedElement", "TopologyKind", "AreaSchemeId", "LoopIndex", "SegmentIndex", "BoundingElementKind" }, new[]{ "AreaSchemeId" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Valneren.Spatial.V1.Portal), global::Zalsavex.Data.Valneren.Spatial.V1.Portal.Parser, new[]{ "OpeningElement", "FromSpatialElement", "ToSpatialElement", "HostWall", "TopologyKind", "Level", "HostStartM", "HostEndM" }, new[]{ "HostStartM", "HostEndM" }, null, null, null)
          }));
    }
    #endregion

  }

}

#endregion Designer generated code
