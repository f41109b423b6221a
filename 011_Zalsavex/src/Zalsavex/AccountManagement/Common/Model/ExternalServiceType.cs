namespace Zalsavex.AccountManagement.Common.Model;

// The kind of external provider a tier's external service id belongs to.
public enum ExternalServiceType
{
    PaymentService = 1,
    TrackingService = 2,
}
