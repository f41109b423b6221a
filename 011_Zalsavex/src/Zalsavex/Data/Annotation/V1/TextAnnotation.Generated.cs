// Written by hand, not protoc output: the accessors of the "origin" and "size" fields of
// TextAnnotation, which Annotation.cs beside this file declares the backing fields of and uses,
// but does not declare. They follow the shape protoc gives message-typed field accessors.
#pragma warning disable 1591

namespace Zalsavex.Data.Annotation.V1 {

  public sealed partial class TextAnnotation {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zalsavex.Data.Geometry.V1.Point2 Origin {
      get { return origin_; }
      set {
        origin_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    public global::Zalsavex.Data.Geometry.V1.Size2 Size {
      get { return size_; }
      set {
        size_ = value;
      }
    }
  }

}
