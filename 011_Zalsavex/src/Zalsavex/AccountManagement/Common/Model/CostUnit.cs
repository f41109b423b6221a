namespace Zalsavex.AccountManagement.Common.Model;

// The unit a tier's base cost is charged per; None when not specified.
public enum CostUnit
{
    None = 0,
}
