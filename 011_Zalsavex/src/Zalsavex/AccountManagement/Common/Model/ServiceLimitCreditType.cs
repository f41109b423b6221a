namespace Zalsavex.AccountManagement.Common.Model;

// The kind of AI credit a service limit counts.
public enum ServiceLimitCreditType
{
    Fast = 1,
    Pro = 2,
}
