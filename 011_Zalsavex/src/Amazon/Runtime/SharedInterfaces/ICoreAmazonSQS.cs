using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    /// <summary>
    /// Core Amazon SQS functionality.
    /// </summary>
    public interface ICoreAmazonSQS
    {
        /// <summary>
        /// Gets the attributes of the queue. This method runs synchronously.
        /// </summary>
        /// <param name="queueUrl">The url of the queue.</param>
        /// <returns>The attributes of the queue.</returns>
        Dictionary<string, string> GetAttributes(string queueUrl);

        /// <summary>
        /// Gets the attributes of the queue.
        /// </summary>
        /// <param name="queueUrl">The url of the queue.</param>
        /// <returns>The attributes of the queue.</returns>
        Task<Dictionary<string, string>> GetAttributesAsync(string queueUrl);

        /// <summary>
        /// Sets the attributes of the queue. This method runs synchronously.
        /// </summary>
        /// <param name="queueUrl">The url of the queue.</param>
        /// <param name="attributes">The attributes to set.</param>
        void SetAttributes(string queueUrl, Dictionary<string, string> attributes);

        /// <summary>
        /// Sets the attributes of the queue.
        /// </summary>
        /// <param name="queueUrl">The url of the queue.</param>
        /// <param name="attributes">The attributes to set.</param>
        Task SetAttributesAsync(string queueUrl, Dictionary<string, string> attributes);
    }
}
