namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// Generic interface for a post converter.
    ///
    /// A post converter will run a conversion on converted objects.
    /// This is very specific to which app is hooked up i.e. grasshopper.
    /// However, there should be a generic inteface that these converters can fit into.
    /// </summary>
    public interface IPostConverter
    {
        /// <summary>
        /// Checks whether this object is able to return and object run.
        /// </summary>
        bool CanConvert(IPostConvertible postConvertible);

        /// <summary>
        /// runs the conversion.
        /// </summary>
        IConversionResult Convert(IPostConvertible postConvertible, System.Threading.CancellationToken cancellationToken);
    }
}
