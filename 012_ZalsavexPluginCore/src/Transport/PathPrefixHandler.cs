/*
 * Delegating handler that rewrites each outgoing request URI with WithPathPrefix and a fixed
 * prefix, then forwards the request down the handler chain.
 */
using System.Net.Http;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Transport
{
    public sealed class PathPrefixHandler : DelegatingHandler
    {
        private readonly string prefix;

        /// <summary>
        /// When no inner handler is given, a new HttpClientHandler ends the chain, so this handler
        /// also works on its own.
        /// </summary>
        public PathPrefixHandler(string prefix, HttpMessageHandler? innerHandler = null) : base(innerHandler ?? new HttpClientHandler())
        {
            this.prefix = prefix;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.RequestUri = request.RequestUri.WithPathPrefix(prefix);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
