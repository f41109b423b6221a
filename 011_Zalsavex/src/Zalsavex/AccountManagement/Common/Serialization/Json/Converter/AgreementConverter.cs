/*
 * Maps a core agreement to its JSON model. IsActive and IsTrialPeriodActive are computed by the
 * core object's methods at conversion time, so the JSON holds a snapshot of those states. Service
 * limits are converted one by one through ServiceLimitConverter.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;
using System.Text;
using System.Linq;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Converter
{
    public static class AgreementConverter
    {
        public static Model.Agreement Convert(Zalsavex.AccountManagement.Common.Model.Agreement coreAgreement)
        {
            // A null ServiceLimits stays null; otherwise Select yields a deferred sequence that
            // converts each limit when it is enumerated.
            Model.Agreement jsonAgreement = new Model.Agreement()
            {
                AgreementId = coreAgreement.AgreementId,
                AccountId = coreAgreement.AccountId,
                TierId = coreAgreement.TierId,
                StartedAt = coreAgreement.StartedAt,
                EndsAt = coreAgreement.EndsAt,
                CancelledAt = coreAgreement.CancelledAt,
                TrialEndsAt = coreAgreement.TrialEndsAt,
                TrialCancelledAt = coreAgreement.TrialCancelledAt,
                ServiceLimits = coreAgreement.ServiceLimits?.Select(ServiceLimitConverter.Convert),
                IsActive = coreAgreement.IsActive(),
                IsTrialPeriodActive = coreAgreement.IsTrialPeriodActive(),
                CreatedAt = coreAgreement.CreatedAt,
                CreatedBy = coreAgreement.CreatedBy,
                ModifiedAt = coreAgreement.ModifiedAt,
                ModifiedBy = coreAgreement.ModifiedBy
            };

            return jsonAgreement;
        }
    }
}
