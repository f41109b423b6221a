/*
 * Checks that UIStrings format texts accept the argument counts their callers pass, since
 * string.Format throws FormatException for a placeholder beyond the arguments.
 */
using System;
using Xunit;

namespace Zalsavex.Plugin.Resources.Tests;

public class ResourcesTests
{
    [Fact]
    public void FormatTextsTakeTheArgumentsTheirCallersPass()
    {
        Assert.Equal("Connected to Zalsavex", string.Format(UIStrings.ClientState_ConnectedFormat, UIStrings.HostName));
        Assert.Contains("3", string.Format(UIStrings.StreamingProgress_PublishingRepresentations, 2, 3));
        // This text is not formatted: it holds exactly two non-empty parts separated by
        // semicolons.
        Assert.Equal(2, UIStrings.StreamingProgress_PublishingSuccessed.Split(';', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Contains("4.0", string.Format(UIStrings.WebView2Update_DetailsFormat, "1.0", "2.0", "3.0", "4.0"));
    }
}
