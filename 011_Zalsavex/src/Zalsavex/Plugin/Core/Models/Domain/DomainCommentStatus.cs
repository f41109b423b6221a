/*
 * A comment is either open or resolved; the default value is Open.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainCommentStatus
{
    Open,
    Resolved,
}
