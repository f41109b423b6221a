/*
 * Target environment choice. Prod, the first member, is the zero default.
 */
namespace Zalsavex.Plugin.Core
{
    public enum EnvMode
    {
        Prod,
        Staging,
        Dev
    }
}
