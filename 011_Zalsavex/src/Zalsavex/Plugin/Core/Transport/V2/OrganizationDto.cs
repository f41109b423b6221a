namespace Zalsavex.Plugin.Core.Transport.V2;

/// <summary>
/// An organization as GET /v1/organizations returns it (Zalsavex 2.0).
/// </summary>
public sealed class OrganizationDto
{
    public Guid OrganizationId { get; set; }

    public string? Name { get; set; }
}
