/*
 * Base validation failure that holds the offending asset. It derives a timestamp and a user,
 * preferring the asset's modified values over its created ones.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Exceptions
{
    public class AssetValidationException : Exception
    {
        private readonly DomainThreeDModelDynamicAsset domainAsset;
        public DomainThreeDModelDynamicAsset DomainAsset => domainAsset;

        public DateTime? Timestamp => domainAsset?.ModifiedTimestamp ?? domainAsset?.CreatedTimestamp;

        public string UserDisplayName
        {
            get
            {
                DomainUser? user = domainAsset?.ModifiedByUser ?? domainAsset?.CreatedByUser;
                // The display name is used unless it is blank, then the email, then an empty
                // string; a user with a blank name and no email gives "".
                return user != null ? (string.IsNullOrWhiteSpace(user.DisplayName) ? user.Email ?? string.Empty : user.DisplayName) : string.Empty;
            }
        }

        public AssetValidationException(DomainThreeDModelDynamicAsset asset)
        {
            ValidationExtensions.ThrowIfNull(asset, nameof(asset));
            domainAsset = asset;
        }
    }
}
