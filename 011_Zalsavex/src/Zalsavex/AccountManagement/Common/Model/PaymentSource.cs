namespace Zalsavex.AccountManagement.Common.Model;

// Where the payment for a credit grant came from.
public enum PaymentSource
{
    Stripe = 1,
}
