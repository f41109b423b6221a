/*
 * Declares internal attribute types in the Microsoft.CodeAnalysis and
 * System.Runtime.CompilerServices namespaces so that code in this assembly can carry nullability
 * and read-only annotations under those exact names. The nullable attributes keep their annotation
 * as byte flags. The embedded marker and read-only attributes have no members.
 */
namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Embedded code annotations from Microsoft.CodeAnalysis.
    /// https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Embedded code annotations from Microsoft C# compiler.
    /// https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md
    /// </summary>
    internal sealed class IsReadOnlyAttribute : System.Attribute { }

    /// <summary>
    /// Embedded code annotations from Microsoft C# compiler.
    /// https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md
    /// </summary>
    [System.AttributeUsage(
        System.AttributeTargets.Class | System.AttributeTargets.Event | System.AttributeTargets.Field |
        System.AttributeTargets.GenericParameter | System.AttributeTargets.Parameter | System.AttributeTargets.Property |
        System.AttributeTargets.ReturnValue, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : System.Attribute
    {
        /// <summary>
        /// A single byte is wrapped into a one-element array, so readers of NullableFlags always
        /// see an array, whichever constructor was used.
        /// </summary>
        public NullableAttribute(byte a) => this.NullableFlags = new byte[]{ a };
        /// <summary>
        /// The caller's array is stored by reference, with no copy and no null check.
        /// </summary>
        public NullableAttribute(byte[] a) => this.NullableFlags = a;
    }

    /// <summary>
    /// Embedded code annotations from Microsoft C# compiler.
    /// https://github.com/dotnet/roslyn/blob/main/docs/features/nullable-metadata.md
    /// </summary>
    [System.AttributeUsage(
        System.AttributeTargets.Class | System.AttributeTargets.Delegate | System.AttributeTargets.Interface |
        System.AttributeTargets.Method | System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : System.Attribute
    {
        /// <summary>
        /// Keeps one flag byte for the whole annotated type, delegate, interface, method or struct,
        /// rather than a per-position array.
        /// </summary>
        public NullableContextAttribute(byte a) => this.Flag = a;
    }
}
#pragma warning restore IDE0130 // Namespace does not match folder structure
