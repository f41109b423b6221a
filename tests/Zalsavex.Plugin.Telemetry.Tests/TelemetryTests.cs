/*
 * Tests two telemetry helpers: a log sanitizer that rewrites free text, file paths and keyed
 * attribute values so emails become hash tokens, paths keep only drive, known folders and
 * extension, and protocol URLs lose their payload; and a session id provider where a consumer
 * joins the session a plug-in owner holds in a session file until the owner clears it. The session
 * test points the provider at a fresh temporary file and resets it before and after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Zalsavex.Plugin.Telemetry.Tests;

public class TelemetryLogSanitizerTests
{
    [Fact]
    public void TextLosesEmailsPathsAndProtocolUrls()
    {
        // One email, one Windows path and one protocol URL with a query, so a single call
        // exercises all three rewrites.
        var text = @"User ann@example.com opened C:\Users\ann\Projects\tower.rvt via zalsavex://auth?authInfo=secret";

        var sanitized = TelemetryLogSanitizer.SanitizeText(text);

        Assert.DoesNotContain("ann@example.com", sanitized);
        Assert.Contains(TelemetryLogSanitizer.HashEmail("ann@example.com"), sanitized);
        // Users is kept as a known folder; every name below it is masked while the extension
        // survives.
        Assert.Contains(@"C:\Users\***\***\***.rvt", sanitized);
        Assert.Contains("zalsavex://[redacted]", sanitized);
        Assert.DoesNotContain("secret", sanitized);
    }

    [Fact]
    public void EmailHashIgnoresCaseAndAddsAliasFreeUserHash()
    {
        // Surrounding spaces and letter case do not change the hash.
        Assert.Equal(TelemetryLogSanitizer.HashEmail(" Ann@Example.com "), TelemetryLogSanitizer.HashEmail("ann@example.com"));
        Assert.DoesNotContain("[user:", TelemetryLogSanitizer.HashEmail("ann@example.com"));

        // A plus alias ends with a user token equal to the plain address's email hash retagged, so
        // aliases of one mailbox share that token.
        var alias = TelemetryLogSanitizer.HashEmail("ann+work@example.com");
        Assert.StartsWith("[email:", alias);
        Assert.EndsWith(TelemetryLogSanitizer.HashEmail("ann@example.com").Replace("[email:", "[user:"), alias);
    }

    [Fact]
    public void PathsKeepDrivesKnownFoldersAndExtensions()
    {
        // AppData and Local are kept; on the Unix path nothing but the extension is kept.
        Assert.Equal(@"C:\Users\***\AppData\Local\***", TelemetryLogSanitizer.SanitizePath(@"C:\Users\ann\AppData\Local\cache"));
        Assert.Equal("/***/***/***.json", TelemetryLogSanitizer.SanitizePath("/home/ann/settings.json"));
        Assert.Equal(string.Empty, TelemetryLogSanitizer.SanitizePath(string.Empty));
    }

    [Fact]
    public void AttributesAreSanitizedByTheirKey()
    {
        // The key picks the rule: names are masked, tokens and content redacted, URLs lose their
        // query, and an email is hashed under any key.
        Assert.Equal("***", TelemetryLogSanitizer.SanitizeAttribute("UserDisplayName", "Ann Lee"));
        Assert.Equal("[redacted]", TelemetryLogSanitizer.SanitizeAttribute("RefreshToken", "token"));
        Assert.Equal("[redacted]", TelemetryLogSanitizer.SanitizeAttribute("Content", "a comment"));
        Assert.StartsWith("[email:", (string)TelemetryLogSanitizer.SanitizeAttribute("Email", "ann@example.com"));
        Assert.StartsWith("[email:", (string)TelemetryLogSanitizer.SanitizeAttribute("Anything", "ann@example.com"));
        Assert.Equal("https://host/path[query-redacted]", TelemetryLogSanitizer.SanitizeAttribute("Url", "https://host/path?token=1"));
        Assert.Equal("zalsavex://[redacted]", TelemetryLogSanitizer.SanitizeAttribute("Url", "zalsavex://auth?authInfo=x"));
        Assert.Equal(@"D:\***\***.dwg", TelemetryLogSanitizer.SanitizeAttribute("FilePath", @"D:\work\plan.dwg"));
        Assert.Equal("Zalsavex 3D View", TelemetryLogSanitizer.SanitizeAttribute("ViewName", "Zalsavex 3D View"));
        // The first view name passes unchanged while an arbitrary one is masked.
        Assert.Equal("***", TelemetryLogSanitizer.SanitizeAttribute("ViewName", "Level 1"));
        Assert.Equal("***[non-ascii]", TelemetryLogSanitizer.SanitizeAttribute("ProjectName", "Bürohaus"));
        // Non-string values pass through and null stays null.
        Assert.Equal(42, TelemetryLogSanitizer.SanitizeAttribute("Count", 42));
        Assert.Null(TelemetryLogSanitizer.SanitizeAttribute("Email", null!));

        // Collections are sanitized element by element and keep their type; non-string elements
        // are untouched.
        var list = (List<string>)TelemetryLogSanitizer.SanitizeAttribute("UserName", new List<string> { "a", "b" });
        Assert.Equal(new[] { "***", "***" }, list);
        var mixed = (object[])TelemetryLogSanitizer.SanitizeAttribute("Title", new object[] { "Plan", 7 });
        Assert.Equal(new object[] { "***", 7 }, mixed);
    }
}

public class TelemetrySessionIdProviderTests : IDisposable
{
    /// <summary>
    /// A new GUID-named folder per test instance, so the session file starts absent.
    /// </summary>
    private readonly string sessionFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), ".session");

    public void Dispose() => TelemetrySessionIdProvider.ResetForTests();

    [Fact]
    public void ConsumerJoinsTheSessionThePluginOwnerHolds()
    {
        TelemetrySessionIdProvider.ResetForTests();
        TelemetrySessionIdProvider.SetSessionFilePathForTests(sessionFile);

        var ownerSession = TelemetrySessionIdProvider.ResolveSessionId(TelemetrySessionRole.PluginOwner);
        // Clearing the cache keeps the match from being just the id the owner call cached.
        TelemetrySessionIdProvider.ClearCacheForTests();
        Assert.Equal(ownerSession, TelemetrySessionIdProvider.ResolveSessionId(TelemetrySessionRole.Consumer));

        // Once the owner lets go, the session file is gone and a consumer starts a session of its own.
        TelemetrySessionIdProvider.ClearOwnedPluginSession();
        Assert.False(File.Exists(sessionFile));
        var ownSession = TelemetrySessionIdProvider.ResolveSessionId(TelemetrySessionRole.Consumer);
        Assert.NotEqual(ownerSession, ownSession);
        Assert.True(Guid.TryParse(ownSession, out _));
    }
}
