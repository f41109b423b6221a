/*
 * Stream outcome; None is the zero default, distinct from success or failure.
 */
namespace Zalsavex.Plugin.Core;

public enum StreamResultStatus
{
    None,
    Succeeded,
    Failed,
}
