using System.Net.Sockets;
using System.Net.WebSockets;
using Grpc.Core;
using Zalsavex.Plugin.Core.Exceptions;

namespace Zalsavex.Plugin.Core.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// True when the exception, or one it wraps, means the server could not be reached (no
    /// network, refused or dropped connection, gRPC Unavailable). An HTTP error status from a
    /// reachable server is not a connection failure.
    /// </summary>
    public static bool IsConnectionFailure(this Exception? exception)
    {
        for (var e = exception; e is not null; e = e.InnerException)
        {
            switch (e)
            {
                case HttpStatusRequestException:
                    return false;
                case HttpRequestException http when http.StatusCode is null:
                case SocketException:
                case WebSocketException:
                case RpcException { StatusCode: StatusCode.Unavailable }:
                    return true;
                case AggregateException aggregate when aggregate.InnerExceptions.Any(inner => inner.IsConnectionFailure()):
                    return true;
            }
        }

        return false;
    }
}
