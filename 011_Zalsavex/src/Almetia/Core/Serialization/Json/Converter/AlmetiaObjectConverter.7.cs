namespace Almetia.Core.Serialization.Json.Converter
{
    public static partial class AlmetiaObjectConverter
    {
    }
}
