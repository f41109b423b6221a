using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Zalsavex.Plugin.Resources.Tests;

public class ResourcesTests
{
    [Theory]
    [InlineData(typeof(UIStrings))]
    [InlineData(typeof(DebugMessages))]
    public void EveryKeyHasAText(Type designer)
    {
        var keys = designer.GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToList();

        Assert.NotEmpty(keys);
        Assert.All(keys, key => Assert.False(string.IsNullOrEmpty((string)key.GetValue(null)!), key.Name));
    }

    [Fact]
    public void FormatTextsTakeTheArgumentsTheirCallersPass()
    {
        Assert.Equal("Connected to Zalsavex", string.Format(UIStrings.ClientState_ConnectedFormat, UIStrings.HostName));
        Assert.Contains("3", string.Format(UIStrings.StreamingProgress_PublishingRepresentations, 2, 3));
        Assert.Equal(2, UIStrings.StreamingProgress_PublishingSuccessed.Split(';', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("4.0", string.Format(UIStrings.WebView2Update_DetailsFormat, "1.0", "2.0", "3.0", "4.0"));
    }
}
