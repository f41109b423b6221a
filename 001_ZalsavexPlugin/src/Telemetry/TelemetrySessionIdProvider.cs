/*
 * Lets processes on one machine share a session id through a session file under the local temp
 * folder. A PluginOwner creates the file with a new GUID and keeps it open with delete-on-close in
 * a static field, so the file is deleted once it is closed. A Consumer adopts the id only while
 * some process still holds that file open; otherwise it uses a fresh GUID. The resolved id is
 * cached per process until ClearOwnedPluginSession releases the file and clears the cache.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Telemetry;

public static class TelemetrySessionIdProvider
{
    private static string cachedSessionId;
    private static FileStream ownedSessionStream;
    private static string sessionFilePathOverride;

    internal static void ResetForTests()
    {
        ReleaseOwnedSessionFile();
        cachedSessionId = null;
        sessionFilePathOverride = null;
    }

    /// <summary>
    /// Clears only the cached id, leaving any owned file open.
    /// </summary>
    internal static void ClearCacheForTests()
    {
        cachedSessionId = null;
    }

    internal static void SetSessionFilePathForTests(string filePath)
    {
        sessionFilePathOverride = filePath;
    }

    public static string ResolveSessionId(TelemetrySessionRole role)
    {
        if (!string.IsNullOrEmpty(cachedSessionId))
        {
            return cachedSessionId;
        }

        // Any role value outside the two defined ones throws.
        switch (role)
        {
            case TelemetrySessionRole.PluginOwner:
                cachedSessionId = ResolveAsPluginOwner();
                return cachedSessionId;
            case TelemetrySessionRole.Consumer:
                cachedSessionId = TryReadLockedSessionId() ?? Guid.NewGuid().ToString();
                return cachedSessionId;
            default:
                throw new ArgumentOutOfRangeException(nameof(role), role, "Unsupported telemetry session role.");
        }
    }

    public static void ClearOwnedPluginSession()
    {
        ReleaseOwnedSessionFile();
        cachedSessionId = null;
    }

    private static string ResolveAsPluginOwner()
    {
        if (TryCreateAndLockSession(out var sessionId))
        {
            return sessionId;
        }

        // When another process already holds the file, creation fails and this owner joins that
        // process's session by reading its id. A fresh, unshared GUID is the last resort.
        if (TryReadSessionId(GetSessionFilePath(), out var existingSessionId)
            && !string.IsNullOrWhiteSpace(existingSessionId))
        {
            return existingSessionId;
        }

        return Guid.NewGuid().ToString();
    }

    private static string TryReadLockedSessionId()
    {
        var sessionFilePath = GetSessionFilePath();
        if (!File.Exists(sessionFilePath))
        {
            return null;
        }

        // A successful exclusive open means no owner holds the file, so the id in a leftover file
        // is ignored and the consumer starts its own session.
        if (TryOpenExclusiveForProbe(sessionFilePath))
        {
            return null;
        }

        if (!TryReadSessionId(sessionFilePath, out var sessionId) || string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        return sessionId;
    }

    private static bool TryCreateAndLockSession(out string sessionId)
    {
        sessionId = Guid.NewGuid().ToString();
        var sessionFilePath = GetSessionFilePath();
        var directory = Path.GetDirectoryName(sessionFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        try
        {
            // FileShare.Read lets consumers read the id while blocking other writers, and
            // DeleteOnClose removes the file when this stream is disposed. The stream is stored in
            // a static field so it stays open.
            var stream = new FileStream(
                sessionFilePath,
                FileMode.Create,
                FileAccess.ReadWrite,
                FileShare.Read,
                bufferSize: 64,
                options: FileOptions.DeleteOnClose);
            var bytes = Encoding.UTF8.GetBytes(sessionId);
            stream.Write(bytes, 0, bytes.Length);
            // Flushed at once so that readers see the id while the stream stays open.
            stream.Flush(flushToDisk: true);
            ownedSessionStream = stream;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool TryOpenExclusiveForProbe(string filePath)
    {
        try
        {
            // Any IOException, not only a sharing violation, counts as the file being held.
            using (new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return true;
            }
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static bool TryReadSessionId(string filePath, out string sessionId)
    {
        sessionId = null;
        try
        {
            // The share flags must admit the owner's read-write, delete-on-close handle, or this
            // open fails with a sharing violation.
            using (var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                sessionId = reader.ReadToEnd().Trim();
                return !string.IsNullOrWhiteSpace(sessionId);
            }
        }
        catch
        {
            return false;
        }
    }

    private static void ReleaseOwnedSessionFile()
    {
        try
        {
            ownedSessionStream?.Dispose();
        }
        catch
        {
            // Best effort cleanup.
        }
        finally
        {
            ownedSessionStream = null;
        }
    }

    private static string GetSessionFilePath()
    {
        if (!string.IsNullOrEmpty(sessionFilePathOverride))
        {
            return sessionFilePathOverride;
        }

        // By default the file is LocalApplicationData\Temp\Zalsavex\.session; a test override
        // replaces the whole path.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "Temp", TelemetryConstants.ZalsavexTempDirectoryName, TelemetryConstants.SessionFileName);
    }
}
