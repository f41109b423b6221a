namespace Zalsavex.Plugin.Core.Text;

/// <summary>
/// Properties of a formatted-text entity (e.g. <see cref="StyleProps"/>); serialized with the
/// entity's own fields.
/// </summary>
public interface ITextEntityProps
{
}
