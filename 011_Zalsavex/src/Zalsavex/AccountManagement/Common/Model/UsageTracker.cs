namespace Zalsavex.AccountManagement.Common.Model;

// The external usage tracker of an account. Its number is the tracker's ExternalServiceTableId.
public enum UsageTracker
{
    None = 0,
}
