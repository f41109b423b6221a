/*
 * Reads and writes SQS queue attributes, keyed by queue URL, as string-to-string maps. Each call
 * has a synchronous form and a Task-returning form.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Amazon.Runtime.SharedInterfaces
{
    public interface ICoreAmazonSQS
    {
        Dictionary<string, string> GetAttributes(string queueUrl);
        Task<Dictionary<string, string>> GetAttributesAsync(string queueUrl);
        void SetAttributes(string queueUrl, Dictionary<string, string> attributes);
        Task SetAttributesAsync(string queueUrl, Dictionary<string, string> attributes);
    }
}
