/*
 * Declares internal attribute types that the C# compiler's nullable flow analysis recognises by
 * their full names, plus an abstract base that stores a platform name. Each class only keeps its
 * constructor arguments in read-only properties and has no other logic. The compiler reads these
 * attributes from annotated code; no runtime path here calls them. Because they are internal, they
 * are visible only inside this assembly.
 */
using System;

namespace System.Runtime.Versioning
{
    internal abstract class OSPlatformAttribute : Attribute
    {
        /// <summary>
        /// Being private protected, this constructor can only be called by derived classes declared
        /// in the same assembly.
        /// </summary>
        private protected OSPlatformAttribute(string platformName)
        {
            PlatformName = platformName;
        }

        public string PlatformName { get; }
    }
}

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Inherited = false and the default AllowMultiple mean each parameter carries at most one of
    /// these, and overrides do not pick it up.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        public MaybeNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue)
        {
            ReturnValue = returnValue;
        }

        public bool ReturnValue { get; }
    }

    /// <summary>
    /// AllowMultiple = true lets one target name several parameters, one attribute per parameter
    /// name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true, Inherited = false)]
    internal sealed class NotNullIfNotNullAttribute : Attribute
    {
        public NotNullIfNotNullAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal sealed class DoesNotReturnIfAttribute : Attribute
    {
        public DoesNotReturnIfAttribute(bool parameterValue)
        {
            ParameterValue = parameterValue;
        }

        public bool ParameterValue { get; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, Inherited = false, AllowMultiple = true)]
    internal sealed class MemberNotNullAttribute : Attribute
    {
        /// <summary>
        /// Wraps the single name in a one-element array so Members has the same shape for both
        /// constructors.
        /// </summary>
        public MemberNotNullAttribute(string member)
        {
            Members = new string[] { member };
        }

        public MemberNotNullAttribute(params string[] members)
        {
            // Stores the caller's array as given rather than a copy.
            Members = members;
        }

        public string[] Members { get; }
    }
}
