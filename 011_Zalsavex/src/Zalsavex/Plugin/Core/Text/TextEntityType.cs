/*
 * Numbers text entity kinds from 1, so the default value 0 matches none of them.
 */
namespace Zalsavex.Plugin.Core.Text;

public enum TextEntityType
{
    Div = 1,
    LineBreak,
    TimeAgo,
    Span,
    Sub,
    Sup,
}
