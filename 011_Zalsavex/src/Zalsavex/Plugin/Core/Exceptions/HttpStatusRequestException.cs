/*
 * HttpRequestException subtype that records the HTTP status code alongside the message; it takes
 * no inner exception.
 */
using System.Net;
using System.Net.Http;

namespace Zalsavex.Plugin.Core.Exceptions;

public class HttpStatusRequestException : HttpRequestException
{
    public HttpStatusCode StatusCode { get;}
    
    public HttpStatusRequestException(string message, HttpStatusCode statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }
}
