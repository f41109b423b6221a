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
    [InlineData(typeof(ErrorMessages))]
    [InlineData(typeof(Constants))]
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

    [Fact]
    public void IconsAreImagesOfTheirKind()
    {
        byte[] png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, Icons.zalsavexIcon.Take(4));
        Assert.All(new[] { Icons.zalsavexIcon16, Icons.zalsavexIcon32, Icons.almetiaComment20, Icons.almetiaResolvedComment20 },
            image => Assert.Equal(png, image.Take(4)));
        Assert.Equal(32, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(Icons.zalsavexIcon32.AsSpan(16)));
    }
}
