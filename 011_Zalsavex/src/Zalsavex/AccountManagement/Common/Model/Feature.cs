namespace Zalsavex.AccountManagement.Common.Model;

// A feature whose use is limited by a tier's or agreement's service limits.
public enum Feature
{
    AiCredits = 1,
}
