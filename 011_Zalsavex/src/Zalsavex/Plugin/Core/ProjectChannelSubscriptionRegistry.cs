using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core;

/// <summary>
/// A notification channel of one project. Projects are matched by their Guid when both carry one,
/// else by their numeric id (V1 notifications carry only the id).
/// </summary>
internal readonly struct ProjectChannelKey : IEquatable<ProjectChannelKey>
{
    public NotificationChannel Channel { get; }

    public DomainProject Project { get; }

    public ProjectChannelKey(NotificationChannel channel, DomainProject project)
    {
        Channel = channel;
        Project = project.ThrowIfNull(nameof(project));
    }

    public bool Matches(NotificationChannel channel, DomainProject project)
    {
        return Channel == channel && SameProject(Project, project);
    }

    public bool Equals(ProjectChannelKey other) => Matches(other.Channel, other.Project);

    public override bool Equals(object? obj) => obj is ProjectChannelKey other && Equals(other);

    // Equality mixes two ids, so only the channel can go into the hash.
    public override int GetHashCode() => Channel.GetHashCode();

    private static bool SameProject(DomainProject a, DomainProject b)
    {
        var guidA = GuidOf(a);
        var guidB = GuidOf(b);
        return guidA != Guid.Empty && guidB != Guid.Empty
            ? guidA == guidB
            : a.ProjectId == b.ProjectId;
    }

    private static Guid GuidOf(DomainProject project) => project.ProjectGuid is Guid guid ? guid : Guid.Empty;
}

/// <summary>
/// One subscriber's handler on a project channel; the registry removes exactly this entry.
/// </summary>
internal sealed class SubscriptionEntry
{
    public ProjectChannelKey Key { get; }

    public Delegate Handler { get; }

    internal SubscriptionEntry(ProjectChannelKey key, Delegate handler)
    {
        Key = key;
        Handler = handler;
    }
}

/// <summary>
/// Handlers per (channel, project). The first handler of a key opens the backend channel and the
/// removal of the last one closes it; callers learn both from the out flags. Thread-safe.
/// </summary>
internal sealed class ProjectChannelSubscriptionRegistry
{
    private readonly object sync = new object();
    private readonly List<SubscriptionEntry> entries = new List<SubscriptionEntry>();

    public SubscriptionEntry Add(ProjectChannelKey key, Delegate handler, out bool opened)
    {
        handler.ThrowIfNull(nameof(handler));
        var entry = new SubscriptionEntry(key, handler);
        lock (sync)
        {
            opened = !entries.Any(e => e.Key.Equals(key));
            entries.Add(entry);
        }

        return entry;
    }

    /// <summary>
    /// Returns false when the entry was already removed; <paramref name="shouldClose"/> tells
    /// whether it was the last handler of its key.
    /// </summary>
    public bool Remove(SubscriptionEntry entry, out bool shouldClose)
    {
        lock (sync)
        {
            shouldClose = false;
            if (!entries.Remove(entry))
            {
                return false;
            }

            shouldClose = !entries.Any(e => e.Key.Equals(entry.Key));
            return true;
        }
    }

    public IReadOnlyList<Delegate> GetHandlers(NotificationChannel channel, DomainProject project)
    {
        lock (sync)
        {
            return entries.Where(e => e.Key.Matches(channel, project)).Select(e => e.Handler).ToList();
        }
    }

    public IReadOnlyList<ProjectChannelKey> DistinctKeys()
    {
        lock (sync)
        {
            return entries.Select(e => e.Key).Distinct().ToList();
        }
    }

    public void Clear()
    {
        lock (sync)
        {
            entries.Clear();
        }
    }
}
