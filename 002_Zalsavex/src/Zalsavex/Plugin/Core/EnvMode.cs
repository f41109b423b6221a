/*
 * Deployment environment selector: production 0, staging 1, development 2.
 */
namespace Zalsavex.Plugin.Core
{
    public enum EnvMode
    {
        Prod = 0,
        Staging = 1,
        Dev = 2
    }
}
