/*
 * Exception carrying the asset that failed validation, plus display values derived from it. The
 * constructor rejects a null asset. Timestamp and UserDisplayName prefer the modified values over
 * the created ones.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Exceptions;

public class AssetValidationException : Exception
{
    private readonly DomainThreeDModelDynamicAsset domainAsset;

    public DomainThreeDModelDynamicAsset DomainAsset
    {
        get { return domainAsset; }
    }

    public DateTime? Timestamp
    {
        get { return domainAsset?.ModifiedTimestamp ?? domainAsset?.CreatedTimestamp; }
    }

    public string UserDisplayName
    {
        get
        {
            var user = domainAsset?.ModifiedByUser ?? domainAsset?.CreatedByUser;
            // A blank display name falls back to the email. A missing user or email gives an empty
            // string.
            return user != null ? (string.IsNullOrWhiteSpace(user.DisplayName) ? user.Email ?? string.Empty : user.DisplayName) : string.Empty;
        }
    }

    public AssetValidationException(DomainThreeDModelDynamicAsset asset)
    {
        ValidationExtensions.ThrowIfNull(asset, nameof(asset));

        domainAsset = asset;
    }
}
