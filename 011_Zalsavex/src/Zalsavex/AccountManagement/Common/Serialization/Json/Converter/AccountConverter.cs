/*
 * Maps the core account model to the JSON account model and a create request back to a core
 * account. The one-argument overload forwards to the full overload with every extra argument null.
 * The JSON output then has no AgreementId, a null IsRecoveryRequired and null id lists. The
 * reverse direction reads only the request's Name.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;
using System.Collections.Generic;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Converter
{
    public static class AccountConverter
    {
        /// <summary>
        /// Passes explicit nulls so the output matches a call that supplies no agreement and no
        /// related ids.
        /// </summary>
        public static Model.Account Convert(Zalsavex.AccountManagement.Common.Model.Account coreAccount)
        {
            return Convert(coreAccount, null, null, null, null);
        }

        public static Model.Account Convert(Zalsavex.AccountManagement.Common.Model.Account coreAccount, Zalsavex.AccountManagement.Common.Model.Agreement? agreement = null, IEnumerable<Guid>? organizationIds = null, IEnumerable<Int64>? projectIds = null, IEnumerable<Guid>? ownerUserIds = null)
        {
            // Unset processor or tracker values become the None member before the uint cast, so
            // these JSON fields are never null from this path. IsRecoveryRequired is null without
            // an agreement, otherwise true when the agreement is inactive, or its trial is over
            // and payment is not current: active agreement, expired trial, unpaid gives true;
            // active agreement with a running trial gives false whatever the payment state.
            Model.Account jsonAccount = new Model.Account()
            {
                AccountId = coreAccount.AccountId,
                Name = coreAccount.Name,
                ExternalPaymentProcessorId = coreAccount.ExternalPaymentProcessorId,
                ExternalPaymentProcessor = (uint)(coreAccount.ExternalPaymentProcessor ?? PaymentProcessor.None),
                ExternalPaymentStatus = coreAccount.ExternalPaymentStatus,
                IsPaymentCurrent = coreAccount.IsPaymentCurrent(),
                ExternalUsageTrackerId = coreAccount.ExternalUsageTrackerId,
                ExternalUsageTracker = (uint)(coreAccount.ExternalUsageTracker ?? UsageTracker.None),
                CreatedAt = coreAccount.CreatedAt,
                CreatedBy = coreAccount.CreatedBy,
                ModifiedAt = coreAccount.ModifiedAt,
                ModifiedBy = coreAccount.ModifiedBy,
                AgreementId = agreement?.AgreementId,
                IsRecoveryRequired = agreement == null ? null : (!agreement.IsActive() || (!agreement.IsTrialPeriodActive() && !coreAccount.IsPaymentCurrent())),
                OrganizationIds = organizationIds,
                ProjectIds = projectIds,
                OwnerUserIds = ownerUserIds
            };

            return jsonAccount;
        }

        /// <summary>
        /// Only Name is copied; OwnerUserId, TierId and ExistingOrganizationIds on the request are
        /// not read here.
        /// </summary>
        public static Zalsavex.AccountManagement.Common.Model.Account Convert(Zalsavex.AccountManagement.Common.Serialization.Json.Rest.AccountCreateRequest jsonAccount)
        {
            return new Zalsavex.AccountManagement.Common.Model.Account()
            {
                Name = jsonAccount.Name
            };
        }
    }
}
