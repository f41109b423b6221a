/*
 * Checks the registry that tracks handlers per notification channel and project. Add reports
 * through its out flag whether a key got its first handler, so the caller can open the channel.
 * Remove reports whether the last handler for a key went, so the caller can close it. GetHandlers
 * looks handlers up by channel and project.
 */
using Xunit;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Tests;

public class SubscriptionTests
{
    [Fact]
    public void RegistryOpensOnFirstHandlerAndClosesAfterLast()
    {
        var registry = new ProjectChannelSubscriptionRegistry();
        var project = new DomainProject { ProjectId = 7, ProjectGuid = Guid.NewGuid() };
        Action<DomainObject> first = _ => { };
        Action<DomainObject> second = _ => { };

        // Two handlers on one channel and project share a key, so only the first Add opens;
        // another channel for the same project is its own key, giving two distinct keys.
        var a = registry.Add(new ProjectChannelKey(NotificationChannel.ProjectBoardUpdates, project), first, out var openedA);
        var b = registry.Add(new ProjectChannelKey(NotificationChannel.ProjectBoardUpdates, project), second, out var openedB);
        registry.Add(new ProjectChannelKey(NotificationChannel.ProjectChangesets, project), first, out var openedOther);

        Assert.True(openedA);
        Assert.False(openedB);
        Assert.True(openedOther);
        Assert.Equal(2, registry.DistinctKeys().Count);

        // Removing a returns true but does not close, because b remains; removing a again returns
        // false; removing b closes the key.
        Assert.True(registry.Remove(a, out var closeAfterA));
        Assert.False(closeAfterA);
        Assert.False(registry.Remove(a, out _));
        Assert.True(registry.Remove(b, out var closeAfterB));
        Assert.True(closeAfterB);
    }

    [Fact]
    public void HandlersAreFoundByProjectGuidOrByIdWhenAGuidIsMissing()
    {
        var registry = new ProjectChannelSubscriptionRegistry();
        var guid = Guid.NewGuid();
        Action<ModelsChange> handler = _ => { };
        registry.Add(new ProjectChannelKey(NotificationChannel.ProjectModelsChanged, new DomainProject { ProjectId = 3, ProjectGuid = guid }), handler, out _);

        // The key was added with id 3 and a GUID. A query with only that GUID or only id 3 finds
        // the handler. A query with id 3 but another GUID finds none, so a present GUID decides
        // over the id. Another channel with the same GUID also finds none.
        Assert.Single(registry.GetHandlers(NotificationChannel.ProjectModelsChanged, new DomainProject { ProjectGuid = guid }));
        Assert.Single(registry.GetHandlers(NotificationChannel.ProjectModelsChanged, new DomainProject { ProjectId = 3 }));
        Assert.Empty(registry.GetHandlers(NotificationChannel.ProjectModelsChanged, new DomainProject { ProjectId = 3, ProjectGuid = Guid.NewGuid() }));
        Assert.Empty(registry.GetHandlers(NotificationChannel.ProjectChangesets, new DomainProject { ProjectGuid = guid }));
    }
}
