namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// Represents an object that can convert a IPendingConversion into data that can be converted to an AlmetiaObject
    /// </summary>
    public interface IObjectConverter
    {
        /// <summary>
        /// Checks whether this object is able to return and object that can be converted to an AlmetiaObject
        /// </summary>
        bool CanConvert(IPendingConversion pendingConversion);

        /// <summary>
        /// Converts the pending conversion into data that can be converted to an AlmetiaObject
        /// </summary>
        IConversionResult Convert(IPendingConversion pendingConversion);
    }
}
