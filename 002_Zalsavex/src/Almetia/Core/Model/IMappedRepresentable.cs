namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that describes a way to represent almetia object
    /// </summary>
    public interface IMappedRepresentable
    {
        /// <summary>
        /// Gets or sets the mapping representations.
        /// </summary>
        /// <value>The mapping representations.</value>
        IRepresentation[] MappedRepresentations { get; set; }
    }
}
