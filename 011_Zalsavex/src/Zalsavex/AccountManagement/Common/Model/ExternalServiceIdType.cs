namespace Zalsavex.AccountManagement.Common.Model;

// What an id held by an external provider for a tier stands for; None when not specified.
public enum ExternalServiceIdType
{
    None = 0,
}
