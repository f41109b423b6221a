/*
 * Carries an optional organization id on an outgoing HTTP request. The constructor passes method
 * and URI to HttpRequestMessage, keeps the id in a read-only property, and writes an entry keyed
 * by OrganizationRequestContextKey into the request's Properties bag.
 */
using System.Net.Http;

namespace Zalsavex.Plugin.Core.Transport
{
    internal sealed class OrganizationHttpRequestMessage : HttpRequestMessage
    {
        public static readonly string OrganizationRequestContextKey = "Zalsavex.Plugin.Core.Transport.OrganizationId";

        public Guid? OrganizationId { get; }

        public OrganizationHttpRequestMessage(HttpMethod method, string requestUri, Guid? organizationId)
            : base(method, requestUri)
        {
            OrganizationId = organizationId;
            Properties[OrganizationRequestContextKey] = OrganizationRequestContextKey;
        }
    }
}
