namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// The type codes of style components, as sent in IStyleComponent.Type.
    /// </summary>
    public enum StyleComponentType
    {
        STROKE = 1,
        FILL = 2,
        TEXT = 3,
        ARROW = 4,
    }
}
