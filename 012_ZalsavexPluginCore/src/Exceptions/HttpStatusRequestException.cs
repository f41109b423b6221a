using System.Net;
using System.Net.Http;

namespace Zalsavex.Plugin.Core.Exceptions
{
    /// <summary>
    /// A specific <see cref="HttpRequestException"/> created by request methods to indicate and supply details to the consumer on why a request failed.
    /// </summary>
    public class HttpStatusRequestException : HttpRequestException
    {
        /// <summary>
        /// Lets callers branch on the status code, for example 404 versus 401, without parsing the
        /// message.
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        public HttpStatusRequestException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

    }
}
