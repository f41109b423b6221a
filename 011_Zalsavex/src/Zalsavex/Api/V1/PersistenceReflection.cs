#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace Zalsavex.Api.V1 {

  /// <summary>Holder for reflection information generated from zalsavex/api/v1/persistence.proto</summary>
  public static class PersistenceReflection {
    #region Descriptor
    /// <summary>File descriptor for zalsavex/api/v1/persistence.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // Reading this getter is what runs the static constructor the first time. The first caller
      // pays the decode and link cost, and every later caller gets the same FileDescriptor
      // instance. If that constructor threw, every read here throws TypeInitializationException
      // instead of returning null or a partial descriptor.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned exactly once, inside the static constructor, and never written anywhere else in
    /// this class. The runtime completes that constructor before any other thread can observe the
    /// class through the getter. Readers therefore see either the finished descriptor or an
    /// initialization exception, never a half-built value.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    /// <summary>
    /// Runs once, before the first access to any static member of the class. The steps must stay in
    /// this order: decode the bytes, pass them with the dependency descriptors and type table to
    /// FromGeneratedCode, and only then store the result. Evaluating the three dependency
    /// Descriptor properties runs their own static constructors first, so those files are built
    /// before this one links against them. Any exception here leaves the class unusable for the
    /// life of the application domain. Causes include a malformed string or a mismatch between the
    /// bytes and the type table.
    /// </summary>
    static PersistenceReflection() {
      // string.Concat joins the literal pieces into one continuous Base64 text before decoding.
      // The split across lines carries no meaning of its own. FromBase64String throws
      // FormatException if the joined text is not valid Base64. For example, if one piece loses a
      // single character, the total length stops being a multiple of four. The decoded bytes are a
      // serialized file descriptor. Every other argument to FromGeneratedCode below must agree
      // with what they describe, so this text cannot be changed on its own.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "Ch5tb3RpZi9hcGkvdjEvcGVyc2lzdGVuY2UucHJvdG8SDG1vdGlmLmFwaS52",
            "MRobYnVmL3ZhbGlkYXRlL3ZhbGlkYXRlLnByb3RvGhtnb29nbGUvcHJvdG9i",
            "dWYvZW1wdHkucHJvdG8aH2dvb2dsZS9wcm90b2J1Zi90aW1lc3RhbXAucHJv",
            "dG8ijgEKCUNvbXBvbmVudBIZCgh0eXBlX3RhZxgBIAEoBVIHdHlwZVRhZxIZ",
            "CgV2YWx1ZRgCIAEoDEgAUgV2YWx1ZYgBARI1CgdkZWxldGVkGAMgASgLMhYu",
            "Z29vZ2xlLnByb3RvYnVmLkVtcHR5SAFSB2RlbGV0ZWSIAQFCCAoGX3ZhbHVl",
            "QgoKCF9kZWxldGVkIqEBCgZFbnRpdHkSGwoJZW50aXR5X2lkGAEgASgMUghl",
            "bnRpdHlJZBI3Cgpjb21wb25lbnRzGAIgAygLMhcubW90aWYuYXBpLnYxLkNv",
            "bXBvbmVudFIKY29tcG9uZW50cxI1CgdkZWxldGVkGAMgASgLMhYuZ29vZ2xl",
            "LnByb3RvYnVmLkVtcHR5SABSB2RlbGV0ZWSIAQFCCgoIX2RlbGV0ZWQiLwoS",
            "RGVsZXRlTW9kZWxSZXF1ZXN0EhkKCG1vZGVsX2lkGAEgASgMUgdtb2RlbElk",
            "IjAKE0RlbGV0ZU1vZGVsUmVzcG9uc2USGQoIbW9kZWxfaWQYASABKAxSB21v",
            "ZGVsSWQiMQoUVW5kZWxldGVNb2RlbFJlcXVlc3QSGQoIbW9kZWxfaWQYASAB",
            "KAxSB21vZGVsSWQiMgoVVW5kZWxldGVNb2RlbFJlc3BvbnNlEhkKCG1vZGVs",
            "X2lkGAEgASgMUgdtb2RlbElkIv0CChFMaXN0TW9kZWxzUmVxdWVzdBIdCgpw",
            "cm9qZWN0X2lkGAEgASgMUglwcm9qZWN0SWQSIAoJcGFnZV9zaXplGAIgASgN",
            "SABSCHBhZ2VTaXpliAEBEiIKCnBhZ2VfdG9rZW4YAyABKAlIAVIJcGFnZVRv",
            "a2VuiAEBEjAKFHdoZXJlX2FsbF9jb21wb25lbnRzGAQgAygFUhJ3aGVyZUFs",
            "bENvbXBvbmVudHMSMAoUd2hlcmVfYW55X2NvbXBvbmVudHMYBSADKAVSEndo",
            "ZXJlQW55Q29tcG9uZW50cxIyChV3aGVyZV9ub25lX2NvbXBvbmVudHMYBiAD",
            "KAVSE3doZXJlTm9uZUNvbXBvbmVudHMSKwoRc2VsZWN0X2NvbXBvbmVudHMY",
            "ByADKAVSEHNlbGVjdENvbXBvbmVudHMSIQoMZGVsZXRlZF9vbmx5GAggASgI",
            "UgtkZWxldGVkT25seUIMCgpfcGFnZV9zaXplQg0KC19wYWdlX3Rva2VuIqEB",
            "ChJMaXN0TW9kZWxzUmVzcG9uc2USHQoKcHJvamVjdF9pZBgBIAEoDFIJcHJv",
            "amVjdElkEisKBm1vZGVscxgCIAMoCzITLm1vdGlmLmFwaS52MS5Nb2RlbFIG",
            "bW9kZWxzEisKD25leHRfcGFnZV90b2tlbhgDIAEoCUgAUg1uZXh0UGFnZVRv",
            "a2VuiAEBQhIKEF9uZXh0X3BhZ2VfdG9rZW4iiAEKBU1vZGVsEhkKCG1vZGVs",
            "X2lkGAEgASgMUgdtb2RlbElkEisKEWNoYW5nZXNldF92ZXJzaW9uGAIgASgF",
            "UhBjaGFuZ2VzZXRWZXJzaW9uEjcKCmNvbXBvbmVudHMYAyADKAsyFy5tb3Rp",
            "Zi5hcGkudjEuQ29tcG9uZW50Ugpjb21wb25lbnRzIrwCCgxRdWVyeVJlcXVl",
            "c3QSGQoIbW9kZWxfaWQYASABKAxSB21vZGVsSWQSOgoXYXNfb2ZfY2hhbmdl",
            "c2V0X3ZlcnNpb24YAiABKAVIAFIUYXNPZkNoYW5nZXNldFZlcnNpb26IAQES",
            "KwoRc2VsZWN0X2NvbXBvbmVudHMYAyADKAVSEHNlbGVjdENvbXBvbmVudHMS",
            "MAoUd2hlcmVfYWxsX2NvbXBvbmVudHMYBCADKAVSEndoZXJlQWxsQ29tcG9u",
            "ZW50cxIwChR3aGVyZV9hbnlfY29tcG9uZW50cxgFIAMoBVISd2hlcmVBbnlD",
            "b21wb25lbnRzEigKEHdoZXJlX2VudGl0eV9pZHMYBiADKAxSDndoZXJlRW50",
            "aXR5SWRzQhoKGF9hc19vZl9jaGFuZ2VzZXRfdmVyc2lvbiLgAQoJQ2hhbmdl",
            "c2V0Eh0KCnByb2plY3RfaWQYASABKAxSCXByb2plY3RJZBIZCghtb2RlbF9p",
            "ZBgCIAEoDFIHbW9kZWxJZBIqChFtYXhfa25vd25fdmVyc2lvbhgDIAEoBVIP",
            "bWF4S25vd25WZXJzaW9uEi4KB2NoYW5nZXMYByADKAsyFC5tb3RpZi5hcGku",
            "djEuRW50aXR5UgdjaGFuZ2VzEj0KD2Rlcml2ZWRfY2hhbmdlcxgIIAMoCzIU",
            "Lm1vdGlmLmFwaS52MS5FbnRpdHlSDmRlcml2ZWRDaGFuZ2VzIq4CChRMaXN0",
            "Q2hhbmdlc2V0UmVxdWVzdBIZCghtb2RlbF9pZBgBIAEoDFIHbW9kZWxJZBJK",
            "CglkaXJlY3Rpb24YAiABKA4yLC5tb3RpZi5hcGkudjEuTGlzdENoYW5nZXNl",
            "dFJlcXVlc3QuRGlyZWN0aW9uUglkaXJlY3Rpb24SJgoMZnJvbV92ZXJzaW9u",
            "GAMgASgFSABSC2Zyb21WZXJzaW9uiAEBEiAKCXBhZ2Vfc2l6ZRgEIAEoDUgB",
            "UghwYWdlU2l6ZYgBASJGCglEaXJlY3Rpb24SHAoYQkVGT1JFX1ZFUlNJT05f",
            "SU5DTFVTSVZFEAASGwoXQUZURVJfVkVSU0lPTl9FWENMVVNJVkUQAUIPCg1f",
            "ZnJvbV92ZXJzaW9uQgwKCl9wYWdlX3NpemUiggMKEUNoYW5nZXNldExpc3RJ",
            "dGVtEhgKB3ZlcnNpb24YASABKAVSB3ZlcnNpb24SGwoJYXV0aG9yX2lkGAIg",
            "ASgMUghhdXRob3JJZBI5CgpjcmVhdGVkX2F0GAMgASgLMhouZ29vZ2xlLnBy",
            "b3RvYnVmLlRpbWVzdGFtcFIJY3JlYXRlZEF0Eh8KC2hhc19kZXJpdmVkGAQg",
            "ASgIUgpoYXNEZXJpdmVkEjMKE3JldmVydGVkX3RvX3ZlcnNpb24YBSABKAVI",
            "AFIRcmV2ZXJ0ZWRUb1ZlcnNpb26IAQESQQoEcmFjZRgGIAEoDjItLm1vdGlm",
            "LmFwaS52MS5DaGFuZ2VzZXRMaXN0SXRlbS5DaGFuZ2VzZXRSYWNlUgRyYWNl",
            "IkoKDUNoYW5nZXNldFJhY2USCwoHTk9fUkFDRRAAEhEKDVJBQ0VfUE9TU0lC",
            "TEUQARIZChVSQUNFX0VOVElUWV9DT0xMSVNJT04QAkIWChRfcmV2ZXJ0ZWRf",
            "dG9fdmVyc2lvbiJ0ChZMaXN0Q2hhbmdlc2V0c1Jlc3BvbnNlEj8KCmNoYW5n",
            "ZXNldHMYASADKAsyHy5tb3RpZi5hcGkudjEuQ2hhbmdlc2V0TGlzdEl0ZW1S",
            "CmNoYW5nZXNldHMSGQoIaGFzX21vcmUYAiABKAhSB2hhc01vcmUi/gIKEUdl",
            "dENoYW5nZXNSZXF1ZXN0EhkKCG1vZGVsX2lkGAEgASgMUgdtb2RlbElkEiEK",
            "DGZyb21fdmVyc2lvbhgCIAEoBVILZnJvbVZlcnNpb24SIgoKdG9fdmVyc2lv",
            "bhgDIAEoBUgAUgl0b1ZlcnNpb26IAQESEgoEd2FpdBgEIAEoCFIEd2FpdBI3",
            "Cgpmcm9tX3N0YWdlGAUgASgOMhMubW90aWYuYXBpLnYxLlN0YWdlSAFSCWZy",
            "b21TdGFnZYgBARIzCgh0b19zdGFnZRgGIAEoDjITLm1vdGlmLmFwaS52MS5T",
            "dGFnZUgCUgd0b1N0YWdliAEBEjAKFHdoZXJlX2FueV9jb21wb25lbnRzGAcg",
            "AygFUhJ3aGVyZUFueUNvbXBvbmVudHMSKAoQd2hlcmVfZW50aXR5X2lkcxgI",
            "IAMoDFIOd2hlcmVFbnRpdHlJZHNCDQoLX3RvX3ZlcnNpb25CDQoLX2Zyb21f",
            "c3RhZ2VCCwoJX3RvX3N0YWdlIoMBChdWZXJzaW9uZWRFbnRpdHlSZXNwb25z",
            "ZRIuCgZlbnRpdHkYASABKAsyFC5tb3RpZi5hcGkudjEuRW50aXR5SABSBmVu",
            "dGl0eRItChFjaGFuZ2VzZXRfdmVyc2lvbhgCIAEoBUgAUhBjaGFuZ2VzZXRW",
            "ZXJzaW9uQgkKB3BheWxvYWQivgMKEUNoYW5nZXNldFJlc3BvbnNlEh0KCnBy",
            "b2plY3RfaWQYASABKAxSCXByb2plY3RJZBIZCghtb2RlbF9pZBgCIAEoDFIH",
            "bW9kZWxJZBItChFjaGFuZ2VzZXRfdmVyc2lvbhgDIAEoBUgAUhBjaGFuZ2Vz",
            "ZXRWZXJzaW9uEj0KBWVycm9yGAQgASgOMiUubW90aWYuYXBpLnYxLkNoYW5n",
            "ZXNldFJlc3BvbnNlLkVycm9ySABSBWVycm9yEloKEGNvbmZsaWN0X2RldGFp",
            "bHMYBSABKAsyLy5tb3RpZi5hcGkudjEuQ2hhbmdlc2V0UmVzcG9uc2UuQ29u",
            "ZmxpY3REZXRhaWxzUg9jb25mbGljdERldGFpbHMaVwoPQ29uZmxpY3REZXRh",
            "aWxzEh0KCmVudGl0eV9pZHMYASADKAxSCWVudGl0eUlkcxIlCg5zZXJ2ZXJf",
            "dmVyc2lvbhgCIAEoBVINc2VydmVyVmVyc2lvbiJCCgVFcnJvchIVChFFUlJP",
            "Ul9VTlNQRUNJRklFRBAAEiIKHkVSUk9SX0NPTkNVUlJFTlRfRU5USVRZX1VQ",
            "REFURRABQggKBnJlc3VsdCLLAwoPQ2hhbmdlc2V0U3RyZWFtEj4KBmhlYWRl",
            "chgBIAEoCzIkLm1vdGlmLmFwaS52MS5DaGFuZ2VzZXRTdHJlYW0uSGVhZGVy",
            "SABSBmhlYWRlchI7CgViYXRjaBgCIAEoCzIjLm1vdGlmLmFwaS52MS5DaGFu",
            "Z2VzZXRTdHJlYW0uQmF0Y2hIAFIFYmF0Y2gSPgoGZm9vdGVyGAMgASgLMiQu",
            "bW90aWYuYXBpLnYxLkNoYW5nZXNldFN0cmVhbS5Gb290ZXJIAFIGZm9vdGVy",
            "Gm4KBkhlYWRlchIdCgpwcm9qZWN0X2lkGAEgASgMUglwcm9qZWN0SWQSGQoI",
            "bW9kZWxfaWQYAiABKAxSB21vZGVsSWQSKgoRbWF4X2tub3duX3ZlcnNpb24Y",
            "AyABKAVSD21heEtub3duVmVyc2lvbhp2CgVCYXRjaBIuCgdjaGFuZ2VzGAEg",
            "AygLMhQubW90aWYuYXBpLnYxLkVudGl0eVIHY2hhbmdlcxI9Cg9kZXJpdmVk",
            "X2NoYW5nZXMYAiADKAsyFC5tb3RpZi5hcGkudjEuRW50aXR5Ug5kZXJpdmVk",
            "Q2hhbmdlcxoICgZGb290ZXJCCQoHcGF5bG9hZCKLAQoWUmV2ZXJ0VG9WZXJz",
            "aW9uUmVxdWVzdBIZCghtb2RlbF9pZBgBIAEoDFIHbW9kZWxJZBIqChFtYXhf",
            "a25vd25fdmVyc2lvbhgCIAEoBVIPbWF4S25vd25WZXJzaW9uEioKEXJldmVy",
            "dF90b192ZXJzaW9uGAMgASgFUg9yZXZlcnRUb1ZlcnNpb24iRgoXUmV2ZXJ0",
            "VG9WZXJzaW9uUmVzcG9uc2USKwoRY2hhbmdlc2V0X3ZlcnNpb24YASABKAVS",
            "EGNoYW5nZXNldFZlcnNpb24i5wEKFlJldmVydE9uZUNoYW5nZVJlcXVlc3QS",
            "HQoKcHJvamVjdF9pZBgBIAEoDFIJcHJvamVjdElkEhkKCG1vZGVsX2lkGAIg",
            "ASgMUgdtb2RlbElkEioKEW1heF9rbm93bl92ZXJzaW9uGAMgASgFUg9tYXhL",
            "bm93blZlcnNpb24SKgoRdmVyc2lvbl90b19yZXZlcnQYBCABKAVSD3ZlcnNp",
            "b25Ub1JldmVydBI7Chp1bmRvX3JlZG9fbGluZWFnZV92ZXJzaW9ucxgFIAMo",
            "BVIXdW5kb1JlZG9MaW5lYWdlVmVyc2lvbnMiqgEKF1JldmVydE9uZUNoYW5n",
            "ZVJlc3BvbnNlEkAKB2FwcGxpZWQYASABKAsyJC5tb3RpZi5hcGkudjEuUmV2",
            "ZXJ0T25lQ2hhbmdlQXBwbGllZEgAUgdhcHBsaWVkEkMKCGNvbmZsaWN0GAIg",
            "ASgLMiUubW90aWYuYXBpLnYxLlJldmVydE9uZUNoYW5nZUNvbmZsaWN0SABS",
            "CGNvbmZsaWN0QggKBnJlc3VsdCJFChZSZXZlcnRPbmVDaGFuZ2VBcHBsaWVk",
            "EisKEWNoYW5nZXNldF92ZXJzaW9uGAEgASgFUhBjaGFuZ2VzZXRWZXJzaW9u",
            "IhkKF1JldmVydE9uZUNoYW5nZUNvbmZsaWN0IkEKEk1vZGVsRGV0YWlsUmVx",
            "dWVzdBIrCgltb2RlbF9pZHMYASADKAxCDrpIC5IBCAgBIgR6AmgQUghtb2Rl",
            "bElkcyLxAQoTTW9kZWxEZXRhaWxSZXNwb25zZRIiCghtb2RlbF9pZBgBIAEo",
            "DEIHukgEegJoEFIHbW9kZWxJZBI5ChRsYXN0X2NoYW5nZWRfdmVyc2lvbhgC",
            "IAEoBUIHukgEGgIgAFISbGFzdENoYW5nZWRWZXJzaW9uEi8KD2xhc3RfY2hh",
            "bmdlZF9ieRgDIAEoDEIHukgEegJoEFINbGFzdENoYW5nZWRCeRJKCg9sYXN0",
            "X2NoYW5nZWRfYXQYBCABKAsyGi5nb29nbGUucHJvdG9idWYuVGltZXN0YW1w",
            "Qga6SAPIAQFSDWxhc3RDaGFuZ2VkQXQiaAoTRW50aXR5RGV0YWlsUmVxdWVz",
            "dBIiCghtb2RlbF9pZBgBIAEoDEIHukgEegJoEFIHbW9kZWxJZBItCgplbnRp",
            "dHlfaWRzGAIgAygMQg66SAuSAQgIASIEegJoEFIJZW50aXR5SWRzIvQBChRF",
            "bnRpdHlEZXRhaWxSZXNwb25zZRIkCgllbnRpdHlfaWQYASABKAxCB7pIBHoC",
            "aBBSCGVudGl0eUlkEjkKFGxhc3RfY2hhbmdlZF92ZXJzaW9uGAIgASgFQge6",
            "SAQaAiAAUhJsYXN0Q2hhbmdlZFZlcnNpb24SLwoPbGFzdF9jaGFuZ2VkX2J5",
            "GAMgASgMQge6SAR6AmgQUg1sYXN0Q2hhbmdlZEJ5EkoKD2xhc3RfY2hhbmdl",
            "ZF9hdBgEIAEoCzIaLmdvb2dsZS5wcm90b2J1Zi5UaW1lc3RhbXBCBrpIA8gB",
            "AVINbGFzdENoYW5nZWRBdCpcCgVTdGFnZRIXChNTVEFHRV9WRVJTSU9OX0JF",
            "R0lOEAASEAoMU1RBR0VfQ0xJRU5UEAoSEQoNU1RBR0VfREVSSVZFRBBFEhUK",
            "EVNUQUdFX1ZFUlNJT05fRU5EEH8yowgKC1BlcnNpc3RlbmNlElIKC0RlbGV0",
            "ZU1vZGVsEiAubW90aWYuYXBpLnYxLkRlbGV0ZU1vZGVsUmVxdWVzdBohLm1v",
            "dGlmLmFwaS52MS5EZWxldGVNb2RlbFJlc3BvbnNlElgKDVVuZGVsZXRlTW9k",
            "ZWwSIi5tb3RpZi5hcGkudjEuVW5kZWxldGVNb2RlbFJlcXVlc3QaIy5tb3Rp",
            "Zi5hcGkudjEuVW5kZWxldGVNb2RlbFJlc3BvbnNlEk8KCkxpc3RNb2RlbHMS",
            "Hy5tb3RpZi5hcGkudjEuTGlzdE1vZGVsc1JlcXVlc3QaIC5tb3RpZi5hcGku",
            "djEuTGlzdE1vZGVsc1Jlc3BvbnNlEkwKBVF1ZXJ5EhoubW90aWYuYXBpLnYx",
            "LlF1ZXJ5UmVxdWVzdBolLm1vdGlmLmFwaS52MS5WZXJzaW9uZWRFbnRpdHlS",
            "ZXNwb25zZTABEkoKDkFwcGx5Q2hhbmdlc2V0EhcubW90aWYuYXBpLnYxLkNo",
            "YW5nZXNldBofLm1vdGlmLmFwaS52MS5DaGFuZ2VzZXRSZXNwb25zZRJaCg5M",
            "aXN0Q2hhbmdlc2V0cxIiLm1vdGlmLmFwaS52MS5MaXN0Q2hhbmdlc2V0UmVx",
            "dWVzdBokLm1vdGlmLmFwaS52MS5MaXN0Q2hhbmdlc2V0c1Jlc3BvbnNlElYK",
            "CkdldENoYW5nZXMSHy5tb3RpZi5hcGkudjEuR2V0Q2hhbmdlc1JlcXVlc3Qa",
            "JS5tb3RpZi5hcGkudjEuVmVyc2lvbmVkRW50aXR5UmVzcG9uc2UwARJYChRB",
            "cHBseUNoYW5nZXNldFN0cmVhbRIdLm1vdGlmLmFwaS52MS5DaGFuZ2VzZXRT",
            "dHJlYW0aHy5tb3RpZi5hcGkudjEuQ2hhbmdlc2V0UmVzcG9uc2UoARJeCg9S",
            "ZXZlcnRUb1ZlcnNpb24SJC5tb3RpZi5hcGkudjEuUmV2ZXJ0VG9WZXJzaW9u",
            "UmVxdWVzdBolLm1vdGlmLmFwaS52MS5SZXZlcnRUb1ZlcnNpb25SZXNwb25z",
            "ZRJeCg9SZXZlcnRPbmVDaGFuZ2USJC5tb3RpZi5hcGkudjEuUmV2ZXJ0T25l",
            "Q2hhbmdlUmVxdWVzdBolLm1vdGlmLmFwaS52MS5SZXZlcnRPbmVDaGFuZ2VS",
            "ZXNwb25zZRJUCgtNb2RlbERldGFpbBIgLm1vdGlmLmFwaS52MS5Nb2RlbERl",
            "dGFpbFJlcXVlc3QaIS5tb3RpZi5hcGkudjEuTW9kZWxEZXRhaWxSZXNwb25z",
            "ZTABElcKDEVudGl0eURldGFpbBIhLm1vdGlmLmFwaS52MS5FbnRpdHlEZXRh",
            "aWxSZXF1ZXN0GiIubW90aWYuYXBpLnYxLkVudGl0eURldGFpbFJlc3BvbnNl",
            "MAFiBnByb3RvMw=="));
      // FromGeneratedCode parses the bytes and resolves their imports against the three dependency
      // descriptors given here. It pairs each enum and message it finds with the matching CLR type
      // by position, so the type arrays must follow the declaration order in the bytes. Stage is
      // the only top-level enum, and 28 message entries follow. Each entry gives the type, its
      // parser, property names in field order, oneof names, nested enums and nested messages.
      // Footer and RevertOneChangeConflict pass null property names. A name in both lists, such as
      // Deleted in Entity, is a field inside a one-field oneof.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::Buf.Validate.ValidateReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.EmptyReflection.Descriptor, global::Google.Protobuf.WellKnownTypes.TimestampReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::Zalsavex.Api.V1.Stage), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.Component), global::Zalsavex.Api.V1.Component.Parser, new[]{ "TypeTag", "Value", "Deleted" }, new[]{ "Value", "Deleted" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.Entity), global::Zalsavex.Api.V1.Entity.Parser, new[]{ "EntityId", "Components", "Deleted" }, new[]{ "Deleted" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.DeleteModelRequest), global::Zalsavex.Api.V1.DeleteModelRequest.Parser, new[]{ "ModelId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.DeleteModelResponse), global::Zalsavex.Api.V1.DeleteModelResponse.Parser, new[]{ "ModelId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.UndeleteModelRequest), global::Zalsavex.Api.V1.UndeleteModelRequest.Parser, new[]{ "ModelId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.UndeleteModelResponse), global::Zalsavex.Api.V1.UndeleteModelResponse.Parser, new[]{ "ModelId" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ListModelsRequest), global::Zalsavex.Api.V1.ListModelsRequest.Parser, new[]{ "ProjectId", "PageSize", "PageToken", "WhereAllComponents", "WhereAnyComponents", "WhereNoneComponents", "SelectComponents", "DeletedOnly" }, new[]{ "PageSize", "PageToken" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ListModelsResponse), global::Zalsavex.Api.V1.ListModelsResponse.Parser, new[]{ "ProjectId", "Models", "NextPageToken" }, new[]{ "NextPageToken" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.Model), global::Zalsavex.Api.V1.Model.Parser, new[]{ "ModelId", "ChangesetVersion", "Components" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.QueryRequest), global::Zalsavex.Api.V1.QueryRequest.Parser, new[]{ "ModelId", "AsOfChangesetVersion", "SelectComponents", "WhereAllComponents", "WhereAnyComponents", "WhereEntityIds" }, new[]{ "AsOfChangesetVersion" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.Changeset), global::Zalsavex.Api.V1.Changeset.Parser, new[]{ "ProjectId", "ModelId", "MaxKnownVersion", "Changes", "DerivedChanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ListChangesetRequest), global::Zalsavex.Api.V1.ListChangesetRequest.Parser, new[]{ "ModelId", "Direction", "FromVersion", "PageSize" }, new[]{ "FromVersion", "PageSize" }, new[]{ typeof(global::Zalsavex.Api.V1.ListChangesetRequest.Types.Direction) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetListItem), global::Zalsavex.Api.V1.ChangesetListItem.Parser, new[]{ "Version", "AuthorId", "CreatedAt", "HasDerived", "RevertedToVersion", "Race" }, new[]{ "RevertedToVersion" }, new[]{ typeof(global::Zalsavex.Api.V1.ChangesetListItem.Types.ChangesetRace) }, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ListChangesetsResponse), global::Zalsavex.Api.V1.ListChangesetsResponse.Parser, new[]{ "Changesets", "HasMore" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.GetChangesRequest), global::Zalsavex.Api.V1.GetChangesRequest.Parser, new[]{ "ModelId", "FromVersion", "ToVersion", "Wait", "FromStage", "ToStage", "WhereAnyComponents", "WhereEntityIds" }, new[]{ "ToVersion", "FromStage", "ToStage" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.VersionedEntityResponse), global::Zalsavex.Api.V1.VersionedEntityResponse.Parser, new[]{ "Entity", "ChangesetVersion" }, new[]{ "Payload" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetResponse), global::Zalsavex.Api.V1.ChangesetResponse.Parser, new[]{ "ProjectId", "ModelId", "ChangesetVersion", "Error", "ConflictDetails" }, new[]{ "Result" }, new[]{ typeof(global::Zalsavex.Api.V1.ChangesetResponse.Types.Error) }, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetResponse.Types.ConflictDetails), global::Zalsavex.Api.V1.ChangesetResponse.Types.ConflictDetails.Parser, new[]{ "EntityIds", "ServerVersion" }, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetStream), global::Zalsavex.Api.V1.ChangesetStream.Parser, new[]{ "Header", "Batch", "Footer" }, new[]{ "Payload" }, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetStream.Types.Header), global::Zalsavex.Api.V1.ChangesetStream.Types.Header.Parser, new[]{ "ProjectId", "ModelId", "MaxKnownVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetStream.Types.Batch), global::Zalsavex.Api.V1.ChangesetStream.Types.Batch.Parser, new[]{ "Changes", "DerivedChanges" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ChangesetStream.Types.Footer), global::Zalsavex.Api.V1.ChangesetStream.Types.Footer.Parser, null, null, null, null, null)}),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertToVersionRequest), global::Zalsavex.Api.V1.RevertToVersionRequest.Parser, new[]{ "ModelId", "MaxKnownVersion", "RevertToVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertToVersionResponse), global::Zalsavex.Api.V1.RevertToVersionResponse.Parser, new[]{ "ChangesetVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertOneChangeRequest), global::Zalsavex.Api.V1.RevertOneChangeRequest.Parser, new[]{ "ProjectId", "ModelId", "MaxKnownVersion", "VersionToRevert", "UndoRedoLineageVersions" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertOneChangeResponse), global::Zalsavex.Api.V1.RevertOneChangeResponse.Parser, new[]{ "Applied", "Conflict" }, new[]{ "Result" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertOneChangeApplied), global::Zalsavex.Api.V1.RevertOneChangeApplied.Parser, new[]{ "ChangesetVersion" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.RevertOneChangeConflict), global::Zalsavex.Api.V1.RevertOneChangeConflict.Parser, null, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ModelDetailRequest), global::Zalsavex.Api.V1.ModelDetailRequest.Parser, new[]{ "ModelIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.ModelDetailResponse), global::Zalsavex.Api.V1.ModelDetailResponse.Parser, new[]{ "ModelId", "LastChangedVersion", "LastChangedBy", "LastChangedAt" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.EntityDetailRequest), global::Zalsavex.Api.V1.EntityDetailRequest.Parser, new[]{ "ModelId", "EntityIds" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::Zalsavex.Api.V1.EntityDetailResponse), global::Zalsavex.Api.V1.EntityDetailResponse.Parser, new[]{ "EntityId", "LastChangedVersion", "LastChangedBy", "LastChangedAt" }, null, null, null, null)
          }));
    }
    #endregion
  }
}

#endregion Designer generated code
