using System.Text.Json.Serialization;

namespace Zalsavex.AccountManagement.Common.Model;

// Stripe-specific provenance of a credit grant.
public class StripeGrantDetails : IPaymentSourceDetails
{
    /// <summary>
    /// Source is fixed by the type, so it is kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public PaymentSource Source => PaymentSource.Stripe;

    public string Sku { get; set; } = default!;
}
