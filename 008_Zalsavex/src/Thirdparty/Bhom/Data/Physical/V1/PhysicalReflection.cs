#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Thirdparty.Bhom.Data.Physical.V1 {

  /// <summary>Holder for reflection information generated from thirdparty/bhom/data/physical/v1/physical.proto</summary>
  public static partial class PhysicalReflection {

    #region Descriptor
    /// <summary>File descriptor for thirdparty/bhom/data/physical/v1/physical.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // The first read of this property runs the static constructor, so a caller never sees the
      // field before it is filled. If the constructor threw, for example on malformed Base64 or on
      // a descriptor that fails validation, every later read throws TypeInitializationException
      // instead of returning null.
      get { return descriptor; }
    }
    /// <summary>
    /// Holds the single built descriptor. It is assigned only as the last step of the static
    /// constructor, after both the Base64 decode and the cross-file linking have succeeded, so a
    /// partly built descriptor is never stored here.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// The CLR runs a static constructor at most once per application domain and makes other
    /// threads wait until it finishes. Concurrent first readers of Descriptor therefore all get the
    /// same instance without any locking here. Reading GeometryReflection.Descriptor and
    /// OptionsReflection.Descriptor inside this constructor makes those classes initialise first,
    /// so both dependency descriptors exist before this one is linked against them.
    /// </summary>
    static PhysicalReflection() {
      // The concatenated string is the serialized descriptor in Base64. The split into pieces only
      // keeps source lines short: each full 60-character piece is a multiple of 4 characters and
      // maps to exactly 45 bytes, and only the joined string is decoded. Convert.FromBase64String
      // throws FormatException on any invalid character or bad padding, which aborts type
      // initialisation. Any change to the schema has to replace the whole string and also the type
      // table below it, because the two must agree.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ci90aGlyZHBhcnR5L2Job20vZGF0YS9waHlzaWNhbC92MS9waHlzaWNhbC5w",
            "cm90bxIgdGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEaJW1vdGlm",
            "L2RhdGEvZ2VvbWV0cnkvdjEvZ2VvbWV0cnkucHJvdG8aIG1vdGlmL2V4dGVu",
            "c2lvbi92MS9vcHRpb25zLnByb3RvIoIBCg5GcmFtaW5nU2VjdGlvbhJDCgdw",
            "cm9maWxlGAEgASgLMikudGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwu",
            "djEuUHJvZmlsZVIHcHJvZmlsZRIrChFvcmllbnRhdGlvbl9hbmdsZRgCIAEo",
            "AVIQb3JpZW50YXRpb25BbmdsZSKGAgoEQmVhbRI/CgtzdGFydF9wb2ludBgB",
            "IAEoCzIeLm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEuUG9pbnQzUgpzdGFydFBv",
            "aW50EjsKCWVuZF9wb2ludBgCIAEoCzIeLm1vdGlmLmRhdGEuZ2VvbWV0cnku",
            "djEuUG9pbnQzUghlbmRQb2ludBJKCgdzZWN0aW9uGAMgASgLMjAudGhpcmRw",
            "YXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEuRnJhbWluZ1NlY3Rpb25SB3Nl",
            "Y3Rpb24SLAoSYW5hbHl0aWNhbF9iYXJfaWRzGAQgAygJUhBhbmFseXRpY2Fs",
            "QmFySWRzOgbqUQMIhgEiiAIKBkNvbHVtbhI/CgtzdGFydF9wb2ludBgBIAEo",
            "CzIeLm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEuUG9pbnQzUgpzdGFydFBvaW50",
            "EjsKCWVuZF9wb2ludBgCIAEoCzIeLm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEu",
            "UG9pbnQzUghlbmRQb2ludBJKCgdzZWN0aW9uGAMgASgLMjAudGhpcmRwYXJ0",
            "eS5iaG9tLmRhdGEucGh5c2ljYWwudjEuRnJhbWluZ1NlY3Rpb25SB3NlY3Rp",
            "b24SLAoSYW5hbHl0aWNhbF9iYXJfaWRzGAQgAygJUhBhbmFseXRpY2FsQmFy",
            "SWRzOgbqUQMIhwEiiQIKB0JyYWNpbmcSPwoLc3RhcnRfcG9pbnQYASABKAsy",
            "Hi5tb3RpZi5kYXRhLmdlb21ldHJ5LnYxLlBvaW50M1IKc3RhcnRQb2ludBI7",
            "CgllbmRfcG9pbnQYAiABKAsyHi5tb3RpZi5kYXRhLmdlb21ldHJ5LnYxLlBv",
            "aW50M1IIZW5kUG9pbnQSSgoHc2VjdGlvbhgDIAEoCzIwLnRoaXJkcGFydHku",
            "YmhvbS5kYXRhLnBoeXNpY2FsLnYxLkZyYW1pbmdTZWN0aW9uUgdzZWN0aW9u",
            "EiwKEmFuYWx5dGljYWxfYmFyX2lkcxgEIAMoCVIQYW5hbHl0aWNhbEJhcklk",
            "czoG6lEDCIgBIv4NCgdQcm9maWxlEkEKBXNoYXBlGAEgASgOMisudGhpcmRw",
            "YXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEuU2hhcGVUeXBlUgVzaGFwZRI0",
            "CgVlZGdlcxgCIAMoCzIeLm1vdGlmLmRhdGEuZ2VvbWV0cnkudjEuQ3VydmUy",
            "UgVlZGdlcxISCgRuYW1lGAMgASgJUgRuYW1lEkYKBWFuZ2xlGAogASgLMi4u",
            "dGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEuQW5nbGVQcm9maWxl",
            "SABSBWFuZ2xlEkAKA2JveBgLIAEoCzIsLnRoaXJkcGFydHkuYmhvbS5kYXRh",
            "LnBoeXNpY2FsLnYxLkJveFByb2ZpbGVIAFIDYm94EkwKB2NoYW5uZWwYDCAB",
            "KAsyMC50aGlyZHBhcnR5LmJob20uZGF0YS5waHlzaWNhbC52MS5DaGFubmVs",
            "UHJvZmlsZUgAUgdjaGFubmVsEkkKBmNpcmNsZRgNIAEoCzIvLnRoaXJkcGFy",
            "dHkuYmhvbS5kYXRhLnBoeXNpY2FsLnYxLkNpcmNsZVByb2ZpbGVIAFIGY2ly",
            "Y2xlEl8KDmZhYnJpY2F0ZWRfYm94GA4gASgLMjYudGhpcmRwYXJ0eS5iaG9t",
            "LmRhdGEucGh5c2ljYWwudjEuRmFicmljYXRlZEJveFByb2ZpbGVIAFINZmFi",
            "cmljYXRlZEJveBJvChRmYWJyaWNhdGVkX2lfc2VjdGlvbhgPIAEoCzI7LnRo",
            "aXJkcGFydHkuYmhvbS5kYXRhLnBoeXNpY2FsLnYxLkZhYnJpY2F0ZWRJU2Vj",
            "dGlvblByb2ZpbGVIAFISZmFicmljYXRlZElTZWN0aW9uEoEBChpnZW5lcmFs",
            "aXNlZF9mYWJyaWNhdGVkX2JveBgQIAEoCzJBLnRoaXJkcGFydHkuYmhvbS5k",
            "YXRhLnBoeXNpY2FsLnYxLkdlbmVyYWxpc2VkRmFicmljYXRlZEJveFByb2Zp",
            "bGVIAFIYZ2VuZXJhbGlzZWRGYWJyaWNhdGVkQm94EnIKFWdlbmVyYWxpc2Vk",
            "X3Rfc2VjdGlvbhgRIAEoCzI8LnRoaXJkcGFydHkuYmhvbS5kYXRhLnBoeXNp",
            "Y2FsLnYxLkdlbmVyYWxpc2VkVFNlY3Rpb25Qcm9maWxlSABSE2dlbmVyYWxp",
            "c2VkVFNlY3Rpb24SUAoJaV9zZWN0aW9uGBIgASgLMjEudGhpcmRwYXJ0eS5i",
            "aG9tLmRhdGEucGh5c2ljYWwudjEuSVNlY3Rpb25Qcm9maWxlSABSCGlTZWN0",
            "aW9uEkMKBGtpdGUYEyABKAsyLS50aGlyZHBhcnR5LmJob20uZGF0YS5waHlz",
            "aWNhbC52MS5LaXRlUHJvZmlsZUgAUgRraXRlElIKCXJlY3RhbmdsZRgUIAEo",
            "CzIyLnRoaXJkcGFydHkuYmhvbS5kYXRhLnBoeXNpY2FsLnYxLlJlY3Rhbmds",
            "ZVByb2ZpbGVIAFIJcmVjdGFuZ2xlElAKCXRfc2VjdGlvbhgVIAEoCzIxLnRo",
            "aXJkcGFydHkuYmhvbS5kYXRhLnBoeXNpY2FsLnYxLlRTZWN0aW9uUHJvZmls",
            "ZUgAUgh0U2VjdGlvbhJvChR0YXBlcl9mbGFuZ2VfY2hhbm5lbBgWIAEoCzI7",
            "LnRoaXJkcGFydHkuYmhvbS5kYXRhLnBoeXNpY2FsLnYxLlRhcGVyRmxhbmdl",
            "Q2hhbm5lbFByb2ZpbGVIAFISdGFwZXJGbGFuZ2VDaGFubmVsEnMKFnRhcGVy",
            "X2ZsYW5nZV9pX3NlY3Rpb24YFyABKAsyPC50aGlyZHBhcnR5LmJob20uZGF0",
            "YS5waHlzaWNhbC52MS5UYXBlckZsYW5nZUlTZWN0aW9uUHJvZmlsZUgAUhN0",
            "YXBlckZsYW5nZUlTZWN0aW9uEkwKB3RhcGVyZWQYGCABKAsyMC50aGlyZHBh",
            "cnR5LmJob20uZGF0YS5waHlzaWNhbC52MS5UYXBlcmVkUHJvZmlsZUgAUgd0",
            "YXBlcmVkEkMKBHR1YmUYGSABKAsyLS50aGlyZHBhcnR5LmJob20uZGF0YS5w",
            "aHlzaWNhbC52MS5UdWJlUHJvZmlsZUgAUgR0dWJlEmMKEHZvaWRlZF9pX3Nl",
            "Y3Rpb24YGiABKAsyNy50aGlyZHBhcnR5LmJob20uZGF0YS5waHlzaWNhbC52",
            "MS5Wb2lkZWRJU2VjdGlvblByb2ZpbGVIAFIOdm9pZGVkSVNlY3Rpb24SUAoJ",
            "el9zZWN0aW9uGBsgASgLMjEudGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2lj",
            "YWwudjEuWlNlY3Rpb25Qcm9maWxlSABSCHpTZWN0aW9uQgwKCmRlZmluaXRp",
            "b24irgIKDEFuZ2xlUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIU",
            "CgV3aWR0aBgCIAEoAVIFd2lkdGgSIwoNd2ViX3RoaWNrbmVzcxgDIAEoAVIM",
            "d2ViVGhpY2tuZXNzEikKEGZsYW5nZV90aGlja25lc3MYBCABKAFSD2ZsYW5n",
            "ZVRoaWNrbmVzcxIfCgtyb290X3JhZGl1cxgFIAEoAVIKcm9vdFJhZGl1cxId",
            "Cgp0b2VfcmFkaXVzGAYgASgBUgl0b2VSYWRpdXMSLwoUbWlycm9yX2Fib3V0",
            "X2xvY2FsX3oYByABKAhSEW1pcnJvckFib3V0TG9jYWxaEi8KFG1pcnJvcl9h",
            "Ym91dF9sb2NhbF95GAggASgIUhFtaXJyb3JBYm91dExvY2FsWSKeAQoKQm94",
            "UHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIUCgV3aWR0aBgCIAEo",
            "AVIFd2lkdGgSHAoJdGhpY2tuZXNzGAMgASgBUgl0aGlja25lc3MSIQoMb3V0",
            "ZXJfcmFkaXVzGAQgASgBUgtvdXRlclJhZGl1cxIhCgxpbm5lcl9yYWRpdXMY",
            "BSABKAFSC2lubmVyUmFkaXVzIowCCg5DaGFubmVsUHJvZmlsZRIWCgZoZWln",
            "aHQYASABKAFSBmhlaWdodBIhCgxmbGFuZ2Vfd2lkdGgYAiABKAFSC2ZsYW5n",
            "ZVdpZHRoEiMKDXdlYl90aGlja25lc3MYAyABKAFSDHdlYlRoaWNrbmVzcxIp",
            "ChBmbGFuZ2VfdGhpY2tuZXNzGAQgASgBUg9mbGFuZ2VUaGlja25lc3MSHwoL",
            "cm9vdF9yYWRpdXMYBSABKAFSCnJvb3RSYWRpdXMSHQoKdG9lX3JhZGl1cxgG",
            "IAEoAVIJdG9lUmFkaXVzEi8KFG1pcnJvcl9hYm91dF9sb2NhbF96GAcgASgI",
            "UhFtaXJyb3JBYm91dExvY2FsWiIrCg1DaXJjbGVQcm9maWxlEhoKCGRpYW1l",
            "dGVyGAEgASgBUghkaWFtZXRlciLqAQoURmFicmljYXRlZEJveFByb2ZpbGUS",
            "FgoGaGVpZ2h0GAEgASgBUgZoZWlnaHQSFAoFd2lkdGgYAiABKAFSBXdpZHRo",
            "EiMKDXdlYl90aGlja25lc3MYAyABKAFSDHdlYlRoaWNrbmVzcxIwChR0b3Bf",
            "ZmxhbmdlX3RoaWNrbmVzcxgEIAEoAVISdG9wRmxhbmdlVGhpY2tuZXNzEjAK",
            "FGJvdF9mbGFuZ2VfdGhpY2tuZXNzGAUgASgBUhJib3RGbGFuZ2VUaGlja25l",
            "c3MSGwoJd2VsZF9zaXplGAYgASgBUgh3ZWxkU2l6ZSKtAgoZRmFicmljYXRl",
            "ZElTZWN0aW9uUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIoChB0",
            "b3BfZmxhbmdlX3dpZHRoGAIgASgBUg50b3BGbGFuZ2VXaWR0aBIoChBib3Rf",
            "ZmxhbmdlX3dpZHRoGAMgASgBUg5ib3RGbGFuZ2VXaWR0aBIjCg13ZWJfdGhp",
            "Y2tuZXNzGAQgASgBUgx3ZWJUaGlja25lc3MSMAoUdG9wX2ZsYW5nZV90aGlj",
            "a25lc3MYBSABKAFSEnRvcEZsYW5nZVRoaWNrbmVzcxIwChRib3RfZmxhbmdl",
            "X3RoaWNrbmVzcxgGIAEoAVISYm90RmxhbmdlVGhpY2tuZXNzEhsKCXdlbGRf",
            "c2l6ZRgHIAEoAVIId2VsZFNpemUiqAMKH0dlbmVyYWxpc2VkRmFicmljYXRl",
            "ZEJveFByb2ZpbGUSFgoGaGVpZ2h0GAEgASgBUgZoZWlnaHQSFAoFd2lkdGgY",
            "AiABKAFSBXdpZHRoEiMKDXdlYl90aGlja25lc3MYAyABKAFSDHdlYlRoaWNr",
            "bmVzcxIwChR0b3BfZmxhbmdlX3RoaWNrbmVzcxgEIAEoAVISdG9wRmxhbmdl",
            "VGhpY2tuZXNzEjAKFGJvdF9mbGFuZ2VfdGhpY2tuZXNzGAUgASgBUhJib3RG",
            "bGFuZ2VUaGlja25lc3MSMQoVdG9wX2xlZnRfY29yYmVsX3dpZHRoGAYgASgB",
            "UhJ0b3BMZWZ0Q29yYmVsV2lkdGgSMwoWdG9wX3JpZ2h0X2NvcmJlbF93aWR0",
            "aBgHIAEoAVITdG9wUmlnaHRDb3JiZWxXaWR0aBIxChVib3RfbGVmdF9jb3Ji",
            "ZWxfd2lkdGgYCCABKAFSEmJvdExlZnRDb3JiZWxXaWR0aBIzChZib3Rfcmln",
            "aHRfY29yYmVsX3dpZHRoGAkgASgBUhNib3RSaWdodENvcmJlbFdpZHRoIt4C",
            "ChpHZW5lcmFsaXNlZFRTZWN0aW9uUHJvZmlsZRIWCgZoZWlnaHQYASABKAFS",
            "BmhlaWdodBIjCg13ZWJfdGhpY2tuZXNzGAIgASgBUgx3ZWJUaGlja25lc3MS",
            "LgoTbGVmdF9vdXRzdGFuZF93aWR0aBgDIAEoAVIRbGVmdE91dHN0YW5kV2lk",
            "dGgSNgoXbGVmdF9vdXRzdGFuZF90aGlja25lc3MYBCABKAFSFWxlZnRPdXRz",
            "dGFuZFRoaWNrbmVzcxIwChRyaWdodF9vdXRzdGFuZF93aWR0aBgFIAEoAVIS",
            "cmlnaHRPdXRzdGFuZFdpZHRoEjgKGHJpZ2h0X291dHN0YW5kX3RoaWNrbmVz",
            "cxgGIAEoAVIWcmlnaHRPdXRzdGFuZFRoaWNrbmVzcxIvChRtaXJyb3JfYWJv",
            "dXRfbG9jYWxfeRgHIAEoCFIRbWlycm9yQWJvdXRMb2NhbFkizwEKD0lTZWN0",
            "aW9uUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIUCgV3aWR0aBgC",
            "IAEoAVIFd2lkdGgSIwoNd2ViX3RoaWNrbmVzcxgDIAEoAVIMd2ViVGhpY2tu",
            "ZXNzEikKEGZsYW5nZV90aGlja25lc3MYBCABKAFSD2ZsYW5nZVRoaWNrbmVz",
            "cxIfCgtyb290X3JhZGl1cxgFIAEoAVIKcm9vdFJhZGl1cxIdCgp0b2VfcmFk",
            "aXVzGAYgASgBUgl0b2VSYWRpdXMiWwoLS2l0ZVByb2ZpbGUSFgoGd2lkdGgx",
            "GAEgASgBUgZ3aWR0aDESFgoGYW5nbGUxGAIgASgBUgZhbmdsZTESHAoJdGhp",
            "Y2tuZXNzGAMgASgBUgl0aGlja25lc3MiZQoQUmVjdGFuZ2xlUHJvZmlsZRIW",
            "CgZoZWlnaHQYASABKAFSBmhlaWdodBIUCgV3aWR0aBgCIAEoAVIFd2lkdGgS",
            "IwoNY29ybmVyX3JhZGl1cxgDIAEoAVIMY29ybmVyUmFkaXVzIoACCg9UU2Vj",
            "dGlvblByb2ZpbGUSFgoGaGVpZ2h0GAEgASgBUgZoZWlnaHQSFAoFd2lkdGgY",
            "AiABKAFSBXdpZHRoEiMKDXdlYl90aGlja25lc3MYAyABKAFSDHdlYlRoaWNr",
            "bmVzcxIpChBmbGFuZ2VfdGhpY2tuZXNzGAQgASgBUg9mbGFuZ2VUaGlja25l",
            "c3MSHwoLcm9vdF9yYWRpdXMYBSABKAFSCnJvb3RSYWRpdXMSHQoKdG9lX3Jh",
            "ZGl1cxgGIAEoAVIJdG9lUmFkaXVzEi8KFG1pcnJvcl9hYm91dF9sb2NhbF95",
            "GAcgASgIUhFtaXJyb3JBYm91dExvY2FsWSK6AgoZVGFwZXJGbGFuZ2VDaGFu",
            "bmVsUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIhCgxmbGFuZ2Vf",
            "d2lkdGgYAiABKAFSC2ZsYW5nZVdpZHRoEiMKDXdlYl90aGlja25lc3MYAyAB",
            "KAFSDHdlYlRoaWNrbmVzcxIpChBmbGFuZ2VfdGhpY2tuZXNzGAQgASgBUg9m",
            "bGFuZ2VUaGlja25lc3MSIQoMZmxhbmdlX3Nsb3BlGAUgASgBUgtmbGFuZ2VT",
            "bG9wZRIfCgtyb290X3JhZGl1cxgGIAEoAVIKcm9vdFJhZGl1cxIdCgp0b2Vf",
            "cmFkaXVzGAcgASgBUgl0b2VSYWRpdXMSLwoUbWlycm9yX2Fib3V0X2xvY2Fs",
            "X3oYCCABKAhSEW1pcnJvckFib3V0TG9jYWxaIv0BChpUYXBlckZsYW5nZUlT",
            "ZWN0aW9uUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIUCgV3aWR0",
            "aBgCIAEoAVIFd2lkdGgSIwoNd2ViX3RoaWNrbmVzcxgDIAEoAVIMd2ViVGhp",
            "Y2tuZXNzEikKEGZsYW5nZV90aGlja25lc3MYBCABKAFSD2ZsYW5nZVRoaWNr",
            "bmVzcxIhCgxmbGFuZ2Vfc2xvcGUYBSABKAFSC2ZsYW5nZVNsb3BlEh8KC3Jv",
            "b3RfcmFkaXVzGAYgASgBUgpyb290UmFkaXVzEh0KCnRvZV9yYWRpdXMYByAB",
            "KAFSCXRvZVJhZGl1cyKSAQoOVGFwZXJlZFByb2ZpbGUSLwoTaW50ZXJwb2xh",
            "dGlvbl9vcmRlchgBIAMoBVISaW50ZXJwb2xhdGlvbk9yZGVyEk8KCHByb2Zp",
            "bGVzGAIgAygLMjMudGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEu",
            "UHJvZmlsZUF0UG9zaXRpb25SCHByb2ZpbGVzInQKEVByb2ZpbGVBdFBvc2l0",
            "aW9uEhoKCHBvc2l0aW9uGAEgASgBUghwb3NpdGlvbhJDCgdwcm9maWxlGAIg",
            "ASgLMikudGhpcmRwYXJ0eS5iaG9tLmRhdGEucGh5c2ljYWwudjEuUHJvZmls",
            "ZVIHcHJvZmlsZSJHCgtUdWJlUHJvZmlsZRIaCghkaWFtZXRlchgBIAEoAVII",
            "ZGlhbWV0ZXISHAoJdGhpY2tuZXNzGAIgASgBUgl0aGlja25lc3MipgIKFVZv",
            "aWRlZElTZWN0aW9uUHJvZmlsZRIWCgZoZWlnaHQYASABKAFSBmhlaWdodBIl",
            "Cg5vcGVuaW5nX2hlaWdodBgCIAEoAVINb3BlbmluZ0hlaWdodBIoChBoZWln",
            "aHRfdF9zZWN0aW9uGAMgASgBUg5oZWlnaHRUU2VjdGlvbhIUCgV3aWR0aBgE",
            "IAEoAVIFd2lkdGgSIwoNd2ViX3RoaWNrbmVzcxgFIAEoAVIMd2ViVGhpY2tu",
            "ZXNzEikKEGZsYW5nZV90aGlja25lc3MYBiABKAFSD2ZsYW5nZVRoaWNrbmVz",
            "cxIfCgtyb290X3JhZGl1cxgHIAEoAVIKcm9vdFJhZGl1cxIdCgp0b2VfcmFk",
            "aXVzGAggASgBUgl0b2VSYWRpdXMijQIKD1pTZWN0aW9uUHJvZmlsZRIWCgZo",
            "ZWlnaHQYASABKAFSBmhlaWdodBIhCgxmbGFuZ2Vfd2lkdGgYAiABKAFSC2Zs",
            "YW5nZVdpZHRoEiMKDXdlYl90aGlja25lc3MYAyABKAFSDHdlYlRoaWNrbmVz",
            "cxIpChBmbGFuZ2VfdGhpY2tuZXNzGAQgASgBUg9mbGFuZ2VUaGlja25lc3MS",
            "HwoLcm9vdF9yYWRpdXMYBSABKAFSCnJvb3RSYWRpdXMSHQoKdG9lX3JhZGl1",
            "cxgGIAEoAVIJdG9lUmFkaXVzEi8KFG1pcnJvcl9hYm91dF9sb2NhbF96GAcg",
            "ASgIUhFtaXJyb3JBYm91dExvY2FsWiriAgoJU2hhcGVUeXBlEhgKFFNIQVBF",
            "X1RZUEVfUkVDVEFOR0xFEAASEgoOU0hBUEVfVFlQRV9CT1gQARIUChBTSEFQ",
            "RV9UWVBFX0FOR0xFEAISGAoUU0hBUEVfVFlQRV9JX1NFQ1RJT04QAxISCg5T",
            "SEFQRV9UWVBFX1RFRRAEEhYKElNIQVBFX1RZUEVfQ0hBTk5FTBAFEhMKD1NI",
            "QVBFX1RZUEVfVFVCRRAGEhUKEVNIQVBFX1RZUEVfQ0lSQ0xFEAcSEgoOU0hB",
            "UEVfVFlQRV9aRUQQCBIYChRTSEFQRV9UWVBFX0ZSRUVfRk9STRAJEhsKF1NI",
            "QVBFX1RZUEVfRE9VQkxFX0FOR0xFEBYSHwobU0hBUEVfVFlQRV9ET1VCTEVf",
            "SV9TRUNUSU9OEBcSHQoZU0hBUEVfVFlQRV9ET1VCTEVfQ0hBTk5FTBAZEhQK",
            "EFNIQVBFX1RZUEVfQ0FCTEUQHmIGcHJvdG8z"));
      // FromGeneratedCode parses the bytes, resolves type references against the dependency array
      // and attaches the CLR metadata. The dependency array must list the imported files in the
      // same order the bytes record them, or validation fails. In the type table, the first array
      // gives the top-level enums (only ShapeType), and the null means there are no file-level
      // extensions. The message entries must follow the declaration order of the messages. Each
      // entry gives the class, its static Parser and its property names in field order, followed
      // by oneof names, nested enums, extensions and nested types. Only Profile declares a oneof,
      // Definition, so at most one of its fields is set at a time. Beam, Column and Bracing share
      // the same four property names but remain separate types.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Zalsavex.Data.Geometry.V1.GeometryReflection.Descriptor, global::Zalsavex.Extension.V1.OptionsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Thirdparty.Bhom.Data.Physical.V1.ShapeType), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.FramingSection), global::Thirdparty.Bhom.Data.Physical.V1.FramingSection.Parser, new[]{ "Profile", "OrientationAngle" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.Beam), global::Thirdparty.Bhom.Data.Physical.V1.Beam.Parser, new[]{ "StartPoint", "EndPoint", "Section", "AnalyticalBarIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.Column), global::Thirdparty.Bhom.Data.Physical.V1.Column.Parser, new[]{ "StartPoint", "EndPoint", "Section", "AnalyticalBarIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.Bracing), global::Thirdparty.Bhom.Data.Physical.V1.Bracing.Parser, new[]{ "StartPoint", "EndPoint", "Section", "AnalyticalBarIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.Profile), global::Thirdparty.Bhom.Data.Physical.V1.Profile.Parser, new[]{ "Shape", "Edges", "Name", "Angle", "Box", "Channel", "Circle", "FabricatedBox", "FabricatedISection", "GeneralisedFabricatedBox", "GeneralisedTSection", "ISection", "Kite", "Rectangle", "TSection", "TaperFlangeChannel", "TaperFlangeISection", "Tapered", "Tube", "VoidedISection", "ZSection" }, new[]{ "Definition" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile), global::Thirdparty.Bhom.Data.Physical.V1.AngleProfile.Parser, new[]{ "Height", "Width", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius", "MirrorAboutLocalZ", "MirrorAboutLocalY" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile), global::Thirdparty.Bhom.Data.Physical.V1.BoxProfile.Parser, new[]{ "Height", "Width", "Thickness", "OuterRadius", "InnerRadius" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile), global::Thirdparty.Bhom.Data.Physical.V1.ChannelProfile.Parser, new[]{ "Height", "FlangeWidth", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius", "MirrorAboutLocalZ" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile), global::Thirdparty.Bhom.Data.Physical.V1.CircleProfile.Parser, new[]{ "Diameter" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile), global::Thirdparty.Bhom.Data.Physical.V1.FabricatedBoxProfile.Parser, new[]{ "Height", "Width", "WebThickness", "TopFlangeThickness", "BotFlangeThickness", "WeldSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.FabricatedISectionProfile.Parser, new[]{ "Height", "TopFlangeWidth", "BotFlangeWidth", "WebThickness", "TopFlangeThickness", "BotFlangeThickness", "WeldSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile), global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedFabricatedBoxProfile.Parser, new[]{ "Height", "Width", "WebThickness", "TopFlangeThickness", "BotFlangeThickness", "TopLeftCorbelWidth", "TopRightCorbelWidth", "BotLeftCorbelWidth", "BotRightCorbelWidth" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.GeneralisedTSectionProfile.Parser, new[]{ "Height", "WebThickness", "LeftOutstandWidth", "LeftOutstandThickness", "RightOutstandWidth", "RightOutstandThickness", "MirrorAboutLocalY" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.ISectionProfile.Parser, new[]{ "Height", "Width", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile), global::Thirdparty.Bhom.Data.Physical.V1.KiteProfile.Parser, new[]{ "Width1", "Angle1", "Thickness" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile), global::Thirdparty.Bhom.Data.Physical.V1.RectangleProfile.Parser, new[]{ "Height", "Width", "CornerRadius" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.TSectionProfile.Parser, new[]{ "Height", "Width", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius", "MirrorAboutLocalY" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile), global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeChannelProfile.Parser, new[]{ "Height", "FlangeWidth", "WebThickness", "FlangeThickness", "FlangeSlope", "RootRadius", "ToeRadius", "MirrorAboutLocalZ" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.TaperFlangeISectionProfile.Parser, new[]{ "Height", "Width", "WebThickness", "FlangeThickness", "FlangeSlope", "RootRadius", "ToeRadius" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile), global::Thirdparty.Bhom.Data.Physical.V1.TaperedProfile.Parser, new[]{ "InterpolationOrder", "Profiles" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.ProfileAtPosition), global::Thirdparty.Bhom.Data.Physical.V1.ProfileAtPosition.Parser, new[]{ "Position", "Profile" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile), global::Thirdparty.Bhom.Data.Physical.V1.TubeProfile.Parser, new[]{ "Diameter", "Thickness" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.VoidedISectionProfile.Parser, new[]{ "Height", "OpeningHeight", "HeightTSection", "Width", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile), global::Thirdparty.Bhom.Data.Physical.V1.ZSectionProfile.Parser, new[]{ "Height", "FlangeWidth", "WebThickness", "FlangeThickness", "RootRadius", "ToeRadius", "MirrorAboutLocalZ" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
