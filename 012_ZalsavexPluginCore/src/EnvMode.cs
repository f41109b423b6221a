/*
 * Backend environments; AuthFlow logs out whenever the configured value changes.
 */
namespace Zalsavex.Plugin.Core;

public enum EnvMode
{
    Prod,
    Staging,
    Dev
}
