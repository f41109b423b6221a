/*
 * Maps one tier to one id held by an external service, keyed by service kind, numeric table id and
 * id type, as matched in Tier.GetExternalServiceId.
 */
using System;

namespace Zalsavex.AccountManagement.Common.Model;

public class TierExternalServiceId
{
    public Guid TierId { get; set; }
    public ExternalServiceType ExternalServiceType { get; set; }
    public int ExternalServiceTableId { get; set; }
    public ExternalServiceIdType ExternalServiceIdType { get; set; }
    public string? ExternalServiceId { get; set; }
}
