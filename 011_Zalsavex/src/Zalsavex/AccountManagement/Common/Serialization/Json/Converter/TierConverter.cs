/*
 * Maps tiers from the core model to the JSON model and back, and builds a new core tier from a
 * create request. Enum fields cross by numeric cast, so values line up by number, not by name.
 * Service limits are projected with a deferred Select. Each enumeration of ServiceLimits on the
 * result therefore creates fresh ServiceLimit objects from the source sequence.
 */
using System;
using System.Linq;
using Zalsavex.AccountManagement.Common.Serialization.Json.Model;
using Zalsavex.AccountManagement.Common.Serialization.Json.Rest;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Converter;

public static class TierConverter
{
    /// <summary>
    /// Audit fields are copied, but ExternalServiceIds is not. A null CostUnit stays null through
    /// the uint? cast.
    /// </summary>
    public static Model.Tier Convert(Common.Model.Tier coreTier)
    {
        return new Model.Tier
        {
            TierId = coreTier.TierId,
            Name = coreTier.Name,
            Description = coreTier.Description,
            IsDefault = coreTier.IsDefault,
            IsActiveOffering = coreTier.IsActiveOffering,
            BaseCost = coreTier.BaseCost,
            CurrencyCode = coreTier.CurrencyCode,
            CostUnit = (uint?)coreTier.CostUnit,
            PaymentInterval = coreTier.PaymentInterval,
            TrialPeriodInterval = coreTier.TrialPeriodInterval,
            ServiceLimits = coreTier.ServiceLimits?.Select(ServiceLimitConverter.Convert),
            CreatedAt = coreTier.CreatedAt,
            CreatedBy = coreTier.CreatedBy,
            ModifiedAt = coreTier.ModifiedAt,
            ModifiedBy = coreTier.ModifiedBy
        };
    }

    /// <summary>
    /// Audit fields and ExternalServiceIds are left unset, so the result has null audit data.
    /// Calling GetExternalServiceId on it throws. Limit ids are copied exactly as given.
    /// </summary>
    public static Common.Model.Tier Convert(Model.Tier jsonTier)
    {
        return new Common.Model.Tier
        {
            TierId = jsonTier.TierId,
            Name = jsonTier.Name,
            Description = jsonTier.Description,
            IsDefault = jsonTier.IsDefault,
            IsActiveOffering = jsonTier.IsActiveOffering,
            BaseCost = jsonTier.BaseCost,
            CurrencyCode = jsonTier.CurrencyCode,
            CostUnit = (Common.Model.CostUnit?)jsonTier.CostUnit,
            PaymentInterval = jsonTier.PaymentInterval,
            TrialPeriodInterval = jsonTier.TrialPeriodInterval,
            ServiceLimits = jsonTier.ServiceLimits?.Select(sl => new Common.Model.ServiceLimit
            {
                ServiceLimitId = sl.ServiceLimitId,
                Feature = (Common.Model.Feature)sl.Feature,
                Limit = sl.Limit,
                ResetType = (Common.Model.ServiceLimitResetType)sl.ResetType,
                ResetInterval = sl.ResetInterval,
                IsAdditive = sl.IsAdditive,
            }),
        };
    }

    /// <summary>
    /// A limit keeps its id unless it is Guid.Empty, in which case it gets a new Guid. Because the
    /// Select is deferred, such a limit receives a different Guid each time ServiceLimits is
    /// enumerated, until the sequence is materialized.
    /// </summary>
    public static Common.Model.Tier Convert(TierCreateRequest jsonTier)
    {
        return new Common.Model.Tier
        {
            // Brand-new tier: always assign a server-side Guid.
            TierId = Guid.NewGuid(),
            Name = jsonTier.Name,
            Description = jsonTier.Description,
            IsDefault = jsonTier.IsDefault,
            IsActiveOffering = jsonTier.IsActiveOffering,
            BaseCost = jsonTier.BaseCost,
            CurrencyCode = jsonTier.CurrencyCode,
            CostUnit = (Common.Model.CostUnit?)jsonTier.CostUnit,
            PaymentInterval = jsonTier.PaymentInterval,
            TrialPeriodInterval = jsonTier.TrialPeriodInterval,
            ServiceLimits = jsonTier.ServiceLimits?.Select(sl => new Common.Model.ServiceLimit
            {
                ServiceLimitId = sl.ServiceLimitId == Guid.Empty ? Guid.NewGuid() : sl.ServiceLimitId,
                Feature = (Common.Model.Feature)sl.Feature,
                Limit = sl.Limit,
                ResetType = (Common.Model.ServiceLimitResetType)sl.ResetType,
                ResetInterval = sl.ResetInterval,
                IsAdditive = sl.IsAdditive,
            }),
        };
    }
}
