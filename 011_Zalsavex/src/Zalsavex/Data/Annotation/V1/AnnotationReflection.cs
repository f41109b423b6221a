#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Data.Annotation.V1 {

  /// <summary>Holder for reflection information generated from zalsavex/data/annotation/v1/annotation.proto</summary>
  public static partial class AnnotationReflection {

    #region Descriptor
    /// <summary>File descriptor for zalsavex/data/annotation/v1/annotation.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this property is what first triggers the static constructor, so the first caller
      // pays for decoding and cross-linking. Every later caller gets the same cached
      // FileDescriptor instance without repeating that work. If the constructor threw, this getter
      // never returns normally: the runtime rethrows the failure as a TypeInitializationException
      // on every later access to the class. Code that walks the annotation schema by reflection,
      // such as looking up a message descriptor by name, starts from this object.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned in exactly one place, the static constructor, and read only by the Descriptor
    /// getter. Because the assignment happens inside the type initializer, no reader shown here can
    /// observe it as null once the class is initialized. It is not marked readonly, so the
    /// invariant rests on no other code in this partial class writing to it. Any code added
    /// elsewhere in the partial class that reassigns it would hand callers a different descriptor
    /// than the one the message types were bound to.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The runtime runs this type initializer once, before the first access to any static member,
    /// and serializes concurrent first accesses so only one thread builds the descriptor. Its two
    /// steps must run in order: decode the bytes, then build the FileDescriptor from them.
    /// Evaluating the dependency array also forces each imported file's own reflection class to
    /// initialize first. That covers validation rules, geometry, model, style, extension options
    /// and references, so their message types exist before fields here are linked to them.
    /// </summary>
    static AnnotationReflection() {
      // string.Concat joins the quoted pieces into one base64 text before decoding, so where the
      // pieces are split carries no meaning. The payload is the serialized description of the
      // annotation file and must stay consistent with the type table passed below. A corrupted
      // character typically makes FromBase64String throw FormatException. Bytes that decode but do
      // not parse as a valid descriptor make the next step fail, in either case inside the type
      // initializer. The payload and the type table can only be changed together, never one alone.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ciltb3RpZi9kYXRhL2Fubm90YXRpb24vdjEvYW5ub3RhdGlvbi5wcm90bxIY",
            "bW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxGhtidWYvdmFsaWRhdGUvdmFsaWRh",
            "dGUucHJvdG8aJW1vdGlmL2RhdGEvZ2VvbWV0cnkvdjEvZ2VvbWV0cnkucHJv",
            "dG8aH21vdGlmL2RhdGEvbW9kZWwvdjEvbW9kZWwucHJvdG8aH21vdGlmL2Rh",
            "dGEvc3R5bGUvdjEvc3R5bGUucHJvdG8aIG1vdGlmL2V4dGVuc2lvbi92MS9v",
            "cHRpb25zLnByb3RvGiJtb3RpZi9leHRlbnNpb24vdjEvcmVmZXJlbmNlLnBy",
            "b3RvItcDCg5UZXh0QW5ub3RhdGlvbhI6CgZvcmlnaW4YASABKAsyHi5tb3Rp",
            "Zi5kYXRhLmdlb21ldHJ5LnYxLlBvaW50MkICGAFSBm9yaWdpbhI1CgRzaXpl",
            "GAIgASgLMh0ubW90aWYuZGF0YS5nZW9tZXRyeS52MS5TaXplMkICGAFSBHNp",
            "emUSOwoJcGxhY2VtZW50GAMgASgLMh0ubW90aWYuZGF0YS5nZW9tZXRyeS52",
            "MS5Cb3gyZFIJcGxhY2VtZW50EhgKB3BhZGRpbmcYBCABKAJSB3BhZGRpbmcS",
            "LgoEZmlsbBgFIAEoCzIaLm1vdGlmLmRhdGEuc3R5bGUudjEuQ29sb3JSBGZp",
            "bGwSKgoRa2VlcF90ZXh0X3VwcmlnaHQYBiABKAhSD2tlZXBUZXh0VXByaWdo",
            "dBJECgdsZWFkZXJzGAcgAygLMioubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYx",
            "LkFubm90YXRpb25MZWFkZXJSB2xlYWRlcnMSUgoMbGVhZGVyX3N0eWxlGAgg",
            "ASgLMi8ubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkFubm90YXRpb25MZWFk",
            "ZXJTdHlsZVILbGVhZGVyU3R5bGU6BepRAghyIusDChBBbm5vdGF0aW9uTGVh",
            "ZGVyEhgKAmlkGAEgASgJQgi6SAVyA7ABAVICaWQSSQoGYW5jaG9yGAIgASgO",
            "MjEubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkFubm90YXRpb25MZWFkZXIu",
            "QW5jaG9yUgZhbmNob3ISQwoEc2lkZRgDIAEoDjIvLm1vdGlmLmRhdGEuYW5u",
            "b3RhdGlvbi52MS5Bbm5vdGF0aW9uTGVhZGVyLlNpZGVSBHNpZGUSPAoFZWxi",
            "b3cYBCABKAsyHi5tb3RpZi5kYXRhLmdlb21ldHJ5LnYxLlBvaW50MkIGukgD",
            "yAEBUgVlbGJvdxJaCgllbmRwb2ludHMYBSADKAsyMi5tb3RpZi5kYXRhLmFu",
            "bm90YXRpb24udjEuQW5ub3RhdGlvbkxlYWRlckVuZHBvaW50Qgi6SAWSAQII",
            "AVIJZW5kcG9pbnRzIlYKBkFuY2hvchIWChJBTkNIT1JfVU5TUEVDSUZJRUQQ",
            "ABIOCgpBTkNIT1JfVE9QEAESEQoNQU5DSE9SX01JRERMRRACEhEKDUFOQ0hP",
            "Ul9CT1RUT00QAyI7CgRTaWRlEhQKEFNJREVfVU5TUEVDSUZJRUQQABINCglT",
            "SURFX0xFRlQQARIOCgpTSURFX1JJR0hUEAIieAoYQW5ub3RhdGlvbkxlYWRl",
            "ckVuZHBvaW50EhgKAmlkGAEgASgJQgi6SAVyA7ABAVICaWQSQgoIcG9zaXRp",
            "b24YAiABKAsyHi5tb3RpZi5kYXRhLmdlb21ldHJ5LnYxLlBvaW50MkIGukgD",
            "yAEBUghwb3NpdGlvbiJ9ChVBbm5vdGF0aW9uTGVhZGVyU3R5bGUSMAoFY29s",
            "b3IYASABKAsyGi5tb3RpZi5kYXRhLnN0eWxlLnYxLkNvbG9yUgVjb2xvchIy",
            "CgRsaW5lGAIgASgLMh4ubW90aWYuZGF0YS5zdHlsZS52MS5MaW5lU3R5bGVS",
            "BGxpbmUi+xIKCURpbWVuc2lvbhJMCgZsaW5lYXIYASABKAsyMi5tb3RpZi5k",
            "YXRhLmFubm90YXRpb24udjEuRGltZW5zaW9uLkxpbmVhckdlb21ldHJ5SABS",
            "BmxpbmVhchJPCgdhbmd1bGFyGAIgASgLMjMubW90aWYuZGF0YS5hbm5vdGF0",
            "aW9uLnYxLkRpbWVuc2lvbi5Bbmd1bGFyR2VvbWV0cnlIAFIHYW5ndWxhchJE",
            "CgNvd24YAyABKAsyMC5tb3RpZi5kYXRhLmFubm90YXRpb24udjEuRGltZW5z",
            "aW9uLk93blBsYWNlbWVudEgBUgNvd24SPgoFc3R5bGUYBSABKAsyKC5tb3Rp",
            "Zi5kYXRhLmFubm90YXRpb24udjEuRGltZW5zaW9uU3R5bGVSBXN0eWxlGvoB",
            "Cg1FbnRpdHlGZWF0dXJlEkMKBmVudGl0eRgBIAEoCzIjLm1vdGlmLmV4dGVu",
            "c2lvbi52MS5FbnRpdHlSZWZlcmVuY2VCBrpIA8gBAVIGZW50aXR5EkIKBWN1",
            "cnZlGAIgASgOMiwubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkRpbWVuc2lv",
            "bi5DdXJ2ZVJlZlIFY3VydmUSSgoHc3RhdGlvbhgDIAEoDjIwLm1vdGlmLmRh",
            "dGEuYW5ub3RhdGlvbi52MS5EaW1lbnNpb24uQ3VydmVTdGF0aW9uUgdzdGF0",
            "aW9uEhQKBXBhcmFtGAQgASgBUgVwYXJhbRp+CgtFbnRpdHlEYXR1bRJDCgZl",
            "bnRpdHkYASABKAsyIy5tb3RpZi5leHRlbnNpb24udjEuRW50aXR5UmVmZXJl",
            "bmNlQga6SAPIAQFSBmVudGl0eRIqCgxyZWZlcmVuY2VfaWQYAiABKA1CB7pI",
            "BCoCIABSC3JlZmVyZW5jZUlkGvoBCgZBbmNob3ISNAoEZnJlZRgBIAEoCzIe",
            "Lm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEuUG9pbnQzSABSBGZyZWUSWgoOZW50",
            "aXR5X2ZlYXR1cmUYAiABKAsyMS5tb3RpZi5kYXRhLmFubm90YXRpb24udjEu",
            "RGltZW5zaW9uLkVudGl0eUZlYXR1cmVIAFINZW50aXR5RmVhdHVyZRJUCgxl",
            "bnRpdHlfZGF0dW0YAyABKAsyLy5tb3RpZi5kYXRhLmFubm90YXRpb24udjEu",
            "RGltZW5zaW9uLkVudGl0eURhdHVtSABSC2VudGl0eURhdHVtQggKBmFuY2hv",
            "chqiAgoOTGluZWFyR2VvbWV0cnkSOAoBYRgBIAEoCzIqLm1vdGlmLmRhdGEu",
            "YW5ub3RhdGlvbi52MS5EaW1lbnNpb24uQW5jaG9yUgFhEjgKAWIYAiABKAsy",
            "Ki5tb3RpZi5kYXRhLmFubm90YXRpb24udjEuRGltZW5zaW9uLkFuY2hvclIB",
            "YhJECgdhbmNob3JzGAMgAygLMioubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYx",
            "LkRpbWVuc2lvbi5BbmNob3JSB2FuY2hvcnMSVgoJZGlyZWN0aW9uGAQgASgO",
            "MjgubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkRpbWVuc2lvbi5NZWFzdXJl",
            "bWVudERpcmVjdGlvblIJZGlyZWN0aW9uGpMBCgNSYXkSPAoCdG8YASABKAsy",
            "Ki5tb3RpZi5kYXRhLmFubm90YXRpb24udjEuRGltZW5zaW9uLkFuY2hvckgA",
            "UgJ0bxJHCgRlZGdlGAIgASgLMjEubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYx",
            "LkRpbWVuc2lvbi5FbnRpdHlGZWF0dXJlSABSBGVkZ2VCBQoDcmF5GsMBCg9B",
            "bmd1bGFyR2VvbWV0cnkSQgoGdmVydGV4GAEgASgLMioubW90aWYuZGF0YS5h",
            "bm5vdGF0aW9uLnYxLkRpbWVuc2lvbi5BbmNob3JSBnZlcnRleBI1CgFhGAIg",
            "ASgLMicubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkRpbWVuc2lvbi5SYXlS",
            "AWESNQoBYhgDIAEoCzInLm1vdGlmLmRhdGEuYW5ub3RhdGlvbi52MS5EaW1l",
            "bnNpb24uUmF5UgFiGpkBCgpQbGFuZUJhc2lzEjsKBm5vcm1hbBgBIAEoCzIj",
            "Lm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEuVW5pdFZlY3RvcjNSBm5vcm1hbBJO",
            "ChBvZmZzZXRfZGlyZWN0aW9uGAIgASgLMiMubW90aWYuZGF0YS5nZW9tZXRy",
            "eS52MS5Vbml0VmVjdG9yM1IPb2Zmc2V0RGlyZWN0aW9uGqwBCgxPd25QbGFj",
            "ZW1lbnQSRAoFYmFzaXMYASABKAsyLi5tb3RpZi5kYXRhLmFubm90YXRpb24u",
            "djEuRGltZW5zaW9uLlBsYW5lQmFzaXNSBWJhc2lzEhYKBm9mZnNldBgCIAEo",
            "AVIGb2Zmc2V0Eh0KCnRleHRfc2xpZGUYAyABKAFSCXRleHRTbGlkZRIfCgt0",
            "ZXh0X3NsaWRlcxgEIAMoAVIKdGV4dFNsaWRlcyKSAQoIQ3VydmVSZWYSGQoV",
            "Q1VSVkVfUkVGX1VOU1BFQ0lGSUVEEAASEQoNQ1VSVkVfUkVGX09XThABEhsK",
            "F0NVUlZFX1JFRl9XQUxMX0JBU0VMSU5FEAISHAoYQ1VSVkVfUkVGX1dBTExf",
            "RkFDRV9MRUZUEAMSHQoZQ1VSVkVfUkVGX1dBTExfRkFDRV9SSUdIVBAEIqgB",
            "CgxDdXJ2ZVN0YXRpb24SHQoZQ1VSVkVfU1RBVElPTl9VTlNQRUNJRklFRBAA",
            "EhcKE0NVUlZFX1NUQVRJT05fU1RBUlQQARIVChFDVVJWRV9TVEFUSU9OX0VO",
            "RBACEhUKEUNVUlZFX1NUQVRJT05fTUlEEAMSFwoTQ1VSVkVfU1RBVElPTl9Q",
            "QVJBTRAEEhkKFUNVUlZFX1NUQVRJT05fTkVBUkVTVBAFIqYBChRNZWFzdXJl",
            "bWVudERpcmVjdGlvbhIlCiFNRUFTVVJFTUVOVF9ESVJFQ1RJT05fVU5TUEVD",
            "SUZJRUQQABIhCh1NRUFTVVJFTUVOVF9ESVJFQ1RJT05fQUxJR05FRBABEiEK",
            "HU1FQVNVUkVNRU5UX0RJUkVDVElPTl9QTEFORV9YEAISIQodTUVBU1VSRU1F",
            "TlRfRElSRUNUSU9OX1BMQU5FX1kQAzoF6lECCHhCBgoEa2luZEILCglwbGFj",
            "ZW1lbnQitAYKDkRpbWVuc2lvblN0eWxlEkEKBHRleHQYASABKAsyLS5tb3Rp",
            "Zi5kYXRhLmFubm90YXRpb24udjEuRGltZW5zaW9uU3R5bGUuVGV4dFIEdGV4",
            "dBJBCgRsaW5lGAIgASgLMi0ubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLkRp",
            "bWVuc2lvblN0eWxlLkxpbmVSBGxpbmUSJAoLdGV4dF9vZmZzZXQYBCABKAJI",
            "AFIKdGV4dE9mZnNldIgBARI3ChVleHRlbnNpb25fbGluZV9vZmZzZXQYBSAB",
            "KAJIAVITZXh0ZW5zaW9uTGluZU9mZnNldIgBARI9ChhleHRlbnNpb25fbGlu",
            "ZV9leHRlbnNpb24YBiABKAJIAlIWZXh0ZW5zaW9uTGluZUV4dGVuc2lvbogB",
            "ARI9ChhkaW1lbnNpb25fbGluZV9leHRlbnNpb24YByABKAJIA1IWZGltZW5z",
            "aW9uTGluZUV4dGVuc2lvbogBARJHCgxsZW5ndGhfdW5pdHMYCCABKAsyJC5t",
            "b3RpZi5kYXRhLm1vZGVsLnYxLkxlbmd0aFVuaXRHcm91cFILbGVuZ3RoVW5p",
            "dHMSRAoLYW5nbGVfdW5pdHMYCSABKAsyIy5tb3RpZi5kYXRhLm1vZGVsLnYx",
            "LkFuZ2xlVW5pdEdyb3VwUgphbmdsZVVuaXRzGloKBFRleHQSMAoFY29sb3IY",
            "ASABKAsyGi5tb3RpZi5kYXRhLnN0eWxlLnYxLkNvbG9yUgVjb2xvchIXCgRz",
            "aXplGAIgASgCSABSBHNpemWIAQFCBwoFX3NpemUacAoETGluZRIwCgVjb2xv",
            "chgBIAEoCzIaLm1vdGlmLmRhdGEuc3R5bGUudjEuQ29sb3JSBWNvbG9yEjYK",
            "BndlaWdodBgCIAEoCzIeLm1vdGlmLmRhdGEuc3R5bGUudjEuTGluZVN0eWxl",
            "UgZ3ZWlnaHRCDgoMX3RleHRfb2Zmc2V0QhgKFl9leHRlbnNpb25fbGluZV9v",
            "ZmZzZXRCGwoZX2V4dGVuc2lvbl9saW5lX2V4dGVuc2lvbkIbChlfZGltZW5z",
            "aW9uX2xpbmVfZXh0ZW5zaW9uIqECCglUZXh0QmxvY2sSSAoNZGVmYXVsdF9z",
            "dHlsZRgBIAEoCzIjLm1vdGlmLmRhdGEuYW5ub3RhdGlvbi52MS5UZXh0U3R5",
            "bGVSDGRlZmF1bHRTdHlsZRI8CgZsYXlvdXQYAiABKAsyJC5tb3RpZi5kYXRh",
            "LmFubm90YXRpb24udjEuVGV4dExheW91dFIGbGF5b3V0EjgKBXNwYW5zGAMg",
            "AygLMiIubW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLlRleHRTcGFuUgVzcGFu",
            "cxJLCg9wYXJhZ3JhcGhfbGlzdHMYBCADKA4yIi5tb3RpZi5kYXRhLmFubm90",
            "YXRpb24udjEuTGlzdEtpbmRSDnBhcmFncmFwaExpc3RzOgXqUQIIfSJZCghU",
            "ZXh0U3BhbhISCgR0ZXh0GAEgASgJUgR0ZXh0EjkKBXN0eWxlGAIgASgLMiMu",
            "bW90aWYuZGF0YS5hbm5vdGF0aW9uLnYxLlRleHRTdHlsZVIFc3R5bGUigAEK",
            "CVRleHRTdHlsZRItCgRmb250GAEgASgLMhkubW90aWYuZGF0YS5zdHlsZS52",
            "MS5Gb250UgRmb250EhIKBHNpemUYAiABKAJSBHNpemUSMAoFY29sb3IYAyAB",
            "KAsyGi5tb3RpZi5kYXRhLnN0eWxlLnYxLkNvbG9yUgVjb2xvciK7AQoKVGV4",
            "dExheW91dBI7CgdqdXN0aWZ5GAEgASgOMiEubW90aWYuZGF0YS5hbm5vdGF0",
            "aW9uLnYxLkp1c3RpZnlSB2p1c3RpZnkSQgoKbGluZV9icmVhaxgCIAEoDjIj",
            "Lm1vdGlmLmRhdGEuYW5ub3RhdGlvbi52MS5MaW5lQnJlYWtSCWxpbmVCcmVh",
            "axIsChJsaW5lX2hlaWdodF9mYWN0b3IYAyABKAJSEGxpbmVIZWlnaHRGYWN0",
            "b3IqcgoHSnVzdGlmeRIXChNKVVNUSUZZX1VOU1BFQ0lGSUVEEAASEAoMSlVT",
            "VElGWV9MRUZUEAESEgoOSlVTVElGWV9DRU5URVIQAhIRCg1KVVNUSUZZX1JJ",
            "R0hUEAMSFQoRSlVTVElGWV9KVVNUSUZJRUQQBCqdAQoJTGluZUJyZWFrEhoK",
            "FkxJTkVfQlJFQUtfVU5TUEVDSUZJRUQQABIcChhMSU5FX0JSRUFLX1dPUkRf",
            "Qk9VTkRBUlkQARIcChhMSU5FX0JSRUFLX0FOWV9DSEFSQUNURVIQAhIgChxM",
            "SU5FX0JSRUFLX1dPUkRfT1JfQ0hBUkFDVEVSEAMSFgoSTElORV9CUkVBS19O",
            "T19XUkFQEAQqvwEKCExpc3RLaW5kEhkKFUxJU1RfS0lORF9VTlNQRUNJRklF",
            "RBAAEhIKDkxJU1RfS0lORF9OT05FEAESFgoSTElTVF9LSU5EX0JVTExFVEVE",
            "EAISFgoSTElTVF9LSU5EX05VTUJFUkVEEAMSHgoaTElTVF9LSU5EX1VQUEVS",
            "Q0FTRV9MRVRURVIQBBIeChpMSVNUX0tJTkRfTE9XRVJDQVNFX0xFVFRFUhAF",
            "EhQKEExJU1RfS0lORF9TUEFDRVIQBmIGcHJvdG8z"));
      // FromGeneratedCode parses the bytes and resolves imports against the six dependency
      // descriptors. It then pairs schema elements with the CLR table by position. There are 3
      // top-level enums (Justify, LineBreak, ListKind), no extensions (null), and 10 top-level
      // messages in schema order. Each message entry gives its type, parser, property names in
      // field order, oneof names and nested enums and messages. For example, Dimension lists 4
      // properties, oneofs Kind and Placement, 3 nested enums and 8 nested message entries.
      // Reordering or dropping any entry misaligns this pairing with the payload.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Buf.Validate.ValidateReflection.Descriptor, global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor, global::Zalsavex.Data.Model.V1.ModelReflection.Descriptor, global::Zalsavex.Data.Style.V1.StyleReflection.Descriptor, global::Zalsavex.Extension.V1.OptionsReflection.Descriptor, global::Zalsavex.Extension.V1.ReferenceReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zalsavex.Data.Annotation.V1.Justify), typeof(global::Zalsavex.Data.Annotation.V1.LineBreak), typeof(global::Zalsavex.Data.Annotation.V1.ListKind), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.TextAnnotation), global::Zalsavex.Data.Annotation.V1.TextAnnotation.Parser, new[]{ "Origin", "Size", "Placement", "Padding", "Fill", "KeepTextUpright", "Leaders", "LeaderStyle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.AnnotationLeader), global::Zalsavex.Data.Annotation.V1.AnnotationLeader.Parser, new[]{ "Id", "Anchor", "Side", "Elbow", "Endpoints" }, null, new[]{ typeof(global::Zalsavex.Data.Annotation.V1.AnnotationLeader.Types.Anchor), typeof(global::Zalsavex.Data.Annotation.V1.AnnotationLeader.Types.Side) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.AnnotationLeaderEndpoint), global::Zalsavex.Data.Annotation.V1.AnnotationLeaderEndpoint.Parser, new[]{ "Id", "Position" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.AnnotationLeaderStyle), global::Zalsavex.Data.Annotation.V1.AnnotationLeaderStyle.Parser, new[]{ "Color", "Line" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension), global::Zalsavex.Data.Annotation.V1.Dimension.Parser, new[]{ "Linear", "Angular", "Own", "Style" }, new[]{ "Kind", "Placement" }, new[]{ typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.CurveRef), typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.CurveStation), typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.MeasurementDirection) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.EntityFeature), global::Zalsavex.Data.Annotation.V1.Dimension.Types.EntityFeature.Parser, new[]{ "Entity", "Curve", "Station", "Param" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.EntityDatum), global::Zalsavex.Data.Annotation.V1.Dimension.Types.EntityDatum.Parser, new[]{ "Entity", "ReferenceId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.Anchor), global::Zalsavex.Data.Annotation.V1.Dimension.Types.Anchor.Parser, new[]{ "Free", "EntityFeature", "EntityDatum" }, new[]{ "Anchor" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.LinearGeometry), global::Zalsavex.Data.Annotation.V1.Dimension.Types.LinearGeometry.Parser, new[]{ "A", "B", "Anchors", "Direction" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.Ray), global::Zalsavex.Data.Annotation.V1.Dimension.Types.Ray.Parser, new[]{ "To", "Edge" }, new[]{ "Ray" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.AngularGeometry), global::Zalsavex.Data.Annotation.V1.Dimension.Types.AngularGeometry.Parser, new[]{ "Vertex", "A", "B" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.PlaneBasis), global::Zalsavex.Data.Annotation.V1.Dimension.Types.PlaneBasis.Parser, new[]{ "Normal", "OffsetDirection" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.Dimension.Types.OwnPlacement), global::Zalsavex.Data.Annotation.V1.Dimension.Types.OwnPlacement.Parser, new[]{ "Basis", "Offset", "TextSlide", "TextSlides" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.DimensionStyle), global::Zalsavex.Data.Annotation.V1.DimensionStyle.Parser, new[]{ "Text", "Line", "TextOffset", "ExtensionLineOffset", "ExtensionLineExtension", "DimensionLineExtension", "LengthUnits", "AngleUnits" }, new[]{ "TextOffset", "ExtensionLineOffset", "ExtensionLineExtension", "DimensionLineExtension" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.DimensionStyle.Types.Text), global::Zalsavex.Data.Annotation.V1.DimensionStyle.Types.Text.Parser, new[]{ "Color", "Size" }, new[]{ "Size" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.DimensionStyle.Types.Line), global::Zalsavex.Data.Annotation.V1.DimensionStyle.Types.Line.Parser, new[]{ "Color", "Weight" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.TextBlock), global::Zalsavex.Data.Annotation.V1.TextBlock.Parser, new[]{ "DefaultStyle", "Layout", "Spans", "ParagraphLists" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.TextSpan), global::Zalsavex.Data.Annotation.V1.TextSpan.Parser, new[]{ "Text", "Style" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.TextStyle), global::Zalsavex.Data.Annotation.V1.TextStyle.Parser, new[]{ "Font", "Size", "Color" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Data.Annotation.V1.TextLayout), global::Zalsavex.Data.Annotation.V1.TextLayout.Parser, new[]{ "Justify", "LineBreak", "LineHeightFactor" }, null, null, null, null)
          }));
    }
    #endregion

  }
}

#endregion Designer generated code
