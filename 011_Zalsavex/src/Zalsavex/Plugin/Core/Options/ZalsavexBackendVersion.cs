namespace Zalsavex.Plugin.Core.Options;

/// <summary>
/// Selects which backend generation the add-in talks to. Zalsavex1 is the default value.
/// </summary>
public enum ZalsavexBackendVersion
{
    Zalsavex1,
    Zalsavex2,
}
