using System;
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Period = NodaTime.Period;

namespace Zalsavex.AccountManagement.Common.Model;

/// <summary>
/// Holds an account's subscription to a tier, merging tier and custom service limits into one view
/// per feature.
/// </summary>
public class Agreement
{
    public Guid AgreementId { get; set; }
    public Guid AccountId { get; set; }
    public Guid TierId { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime? TrialEndsAt { get; set; }
    public DateTime? TrialCancelledAt { get; set; }

    // AI credits granted while the trial period is active.
    public int TrialCreditGrant { get; set; }

    // All accessors are safe when no service limits are present.
    private readonly Dictionary<Feature, ServiceLimit> _serviceLimits = new();
    /// <summary>
    /// Records which features were set by CustomServiceLimits so the getter can return only those;
    /// a feature set twice appears here twice and is returned twice.
    /// </summary>
    private readonly List<Feature> _customServiceLimitedFeatures = new();
    /// <summary>
    /// Additive limits are kept apart and stack: several limits for one feature are all kept and
    /// summed, never replaced.
    /// </summary>
    private readonly Dictionary<Feature, List<ServiceLimit>> _additiveServiceLimits = new();
    
    // The service limits the tier defines; custom limits set on the agreement take precedence over these.
    public IEnumerable<ServiceLimit>? InheritedServiceLimits
    {
        // Order matters: inherited limits only fill features not yet present, so setting custom
        // limits first keeps them, while setting inherited limits first lets custom ones replace
        // them.
        set
        {
            if( value == null ) return;

            foreach( var limit in value )
            {
                if( _serviceLimits.ContainsKey( limit.Feature ) ) continue; // planned custom overrides should stay
                _serviceLimits.Add( limit.Feature, limit );
            }
        }
    }

    // The service limits customized for this agreement, including all additive limits.
    public IEnumerable<ServiceLimit> CustomServiceLimits
    {
        // Additive limits go to their own list; non-additive ones overwrite any entry for the same
        // feature, inherited or earlier custom.
        set
        {
            if( value == null ) return;

            foreach( var limit in value )
            {
                if( limit.IsAdditive )
                {
                    // Additive limits are never to be customized
                    AddAdditiveLimit( limit );
                }
                else
                {
                    // Custom limits replace any inherited limit for the same feature
                    if (_serviceLimits.ContainsKey(limit.Feature))
                        _serviceLimits[limit.Feature] = limit;
                    else
                        _serviceLimits.Add(limit.Feature, limit);

                    _customServiceLimitedFeatures.Add( limit.Feature );
                }
            }
        }

        // Builds a new list on each read, custom limits first, then every additive limit.
        get
        {
            var customServiceLimits = new List<ServiceLimit>();

            foreach( var featureUsingCustomLimit in _customServiceLimitedFeatures )
            {
                customServiceLimits.Add(_serviceLimits[featureUsingCustomLimit]);
            }

            foreach( var additiveLimitsForFeature in _additiveServiceLimits.Values )
            {
                customServiceLimits.AddRange(additiveLimitsForFeature);
            }

            return customServiceLimits;
        }
    }

    public IEnumerable<Feature> LimitedFeatures
    {
        // Union removes duplicates, so a feature with both a regular and additive limit is listed
        // once.
        get => _serviceLimits.Keys.Union( _additiveServiceLimits.Keys );
    }

    public IEnumerable<ServiceLimit> ServiceLimits
    {
        // Unlike LimitedFeatures, this can yield several limits for one feature: one regular plus
        // each additive one.
        get => _serviceLimits.Values.Concat(_additiveServiceLimits.Values.SelectMany(x => x));
    }

    public DateTime? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }

    public ServiceLimit? GetFeatureServiceLimit( Feature feature )
    {
        // Only the regular or custom limit; additive limits for the feature are not included.
        return _serviceLimits.TryGetValue(feature, out var limit) ? limit : null;
    }

    public IEnumerable<ServiceLimit> GetAdditiveFeatureServiceLimits( Feature feature )
    {
        return _additiveServiceLimits.TryGetValue( feature, out var limits ) ? limits : Enumerable.Empty<ServiceLimit>();
    }

    // Sum of the additive AiCredits service limits; 0 when there are none.
    public int AdditiveAiCredits()
    {
        return GetAdditiveFeatureServiceLimits(Feature.AiCredits).Sum(x => x.Limit);
    }

    // The trial credit grant while the trial period is active; 0 otherwise.
    public int ActiveTrialCreditGrant(DateTime? now = null)
        => IsTrialPeriodActive(now) ? TrialCreditGrant : 0;

    private void AddAdditiveLimit( ServiceLimit limit )
    {
        if (!_additiveServiceLimits.TryGetValue(limit.Feature, out var additiveLimits))
        {
            additiveLimits = new List<ServiceLimit>();
            _additiveServiceLimits.Add(limit.Feature, additiveLimits);
        }

        additiveLimits.Add(limit);
    }

    /// <summary>
    /// All bounds are compared against the same instant; a cancellation or end exactly at now
    /// already counts as inactive, while a start exactly at now counts as active.
    /// </summary>
    public bool IsActive( DateTime? now = null )
    {
        now ??= DateTime.UtcNow;

        // It is active only if it is not cancelled already...
        if (this.CancelledAt != null && this.CancelledAt <= now)
            return false;

        // ...or ended
        if (this.EndsAt != null && this.EndsAt <= now)
            return false;

        return this.StartedAt <= now;
    }

    /// <summary>
    /// A trial requires an active agreement and a set TrialEndsAt that is still in the future; a
    /// trial cancellation at or before now ends it.
    /// </summary>
    public bool IsTrialPeriodActive( DateTime? now = null )
    {
        now ??= DateTime.UtcNow;

        if (this.IsActive(now) == false)
            return false;

        if (this.TrialEndsAt == null)
            return false;

        if (this.TrialEndsAt <= now)
            return false;

        if (this.TrialCancelledAt != null && this.TrialCancelledAt <= now)
            return false;

        return true;
    }
}
