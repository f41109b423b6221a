namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that describes the some of the fields common to an almetia object
    /// </summary>
    public interface IDisplayable
    {
        /// <summary>
        /// Gets or sets the thumbnail.
        /// </summary>
        /// <value>The thumbnail.</value>
        IRepresentation Thumbnail { get; set; }
    }
}
