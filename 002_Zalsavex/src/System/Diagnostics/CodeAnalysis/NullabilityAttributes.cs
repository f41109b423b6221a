#nullable enable

// We are choosing to make these attributes internal,
// so that they will not conflict with any other attributes
// that may be declared by code that references the generated
// assemblies.

namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// The compiler finds these attributes by namespace and name, so they must stay in
    /// System.Diagnostics.CodeAnalysis for nullable analysis to honour them.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue,
        AllowMultiple = true)]
    internal sealed class NotNullAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

        public bool ReturnValue { get; }
    }

    /// <summary>
    /// ParameterValue is the argument value after which the compiler treats the call as never
    /// returning.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    internal class DoesNotReturnIfAttribute : Attribute
    {
        public DoesNotReturnIfAttribute(bool parameterValue) => ParameterValue = parameterValue;

        public bool ParameterValue { get; }
    }
}
