namespace Zalsavex.AccountManagement.Common.Model;

// The external payment processor of an account. Its number is the processor's
// ExternalServiceTableId. None and NoneSpecified are the same value: no processor.
public enum PaymentProcessor
{
    None = 0,
    NoneSpecified = None,
}
