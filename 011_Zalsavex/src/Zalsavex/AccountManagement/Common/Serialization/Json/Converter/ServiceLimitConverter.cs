/*
 * Converts a core service limit to its JSON model, turning enum values into their numeric form.
 * Only the core-to-JSON direction is provided here.
 */
using Zalsavex.AccountManagement.Common.Model;
using System;

namespace Zalsavex.AccountManagement.Common.Serialization.Json.Converter
{
    public static class ServiceLimitConverter
    {
        public static Zalsavex.AccountManagement.Common.Serialization.Json.Model.ServiceLimit Convert(Zalsavex.AccountManagement.Common.Model.ServiceLimit coreServiceLimit)
        {
            // Feature and ResetType are cast to uint, so the JSON carries the enum's underlying
            // number, not its name.
            Zalsavex.AccountManagement.Common.Serialization.Json.Model.ServiceLimit serviceLimit = new Serialization.Json.Model.ServiceLimit()
            {
                ServiceLimitId = coreServiceLimit.ServiceLimitId,
                Feature = (uint)coreServiceLimit.Feature,
                Limit = coreServiceLimit.Limit,
                ResetType = (uint) coreServiceLimit.ResetType,
                ResetInterval = coreServiceLimit.ResetInterval,
                IsAdditive = coreServiceLimit.IsAdditive
            };

            return serviceLimit;
        }
    }
}
