namespace Zalsavex.AccountManagement.Common.Model;

// Per-source provenance of a credit grant; each payment source has its own details type.
public interface IPaymentSourceDetails
{
    PaymentSource Source { get; }
}
