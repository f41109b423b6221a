namespace Almetia.Core.Model
{ 
    /// <summary>
    /// Interface that describes the some of the fields common to an external object
    /// </summary>
    public interface IExternalObject : IReferable
    {
        /// <summary>
        /// Gets the external ID.
        /// </summary>
        /// <value>The external ID.</value>
        string ExternalId { get; }

        /// <summary>
        /// Gets the type of the external ID.
        /// </summary>
        /// <value>The type of the external ID.</value>
        ExternalIdType ExternalIdType { get; }
    }     
}
