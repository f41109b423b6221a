namespace Almetia.Core.Model
{
    /// <summary>
    /// An interface representing what's needed to be displayable
    /// </summary>
    public interface IDisplayable
    {
        /// <summary>
        /// Settable reference. It can be null until a thumbnail is assigned.
        /// </summary>
        IRepresentation Thumbnail { get; set; }
    }
}
