namespace Zalsavex.AccountManagement.Common.Model;

// The feature a credit usage was spent on; None when not specified.
public enum CreditFeature
{
    None = 0,
}
