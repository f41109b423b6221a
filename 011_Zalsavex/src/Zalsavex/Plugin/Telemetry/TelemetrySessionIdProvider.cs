/*
 * Gives all telemetry calls in a process one session id, and lets other processes adopt the id of
 * a running plugin through a lock file under LocalApplicationData\Temp\Zalsavex. The owner writes
 * a new GUID into the file and keeps the handle open in ownedSessionStream with read-only sharing
 * and delete-on-close, so the file stays locked while that handle lives. A consumer reads the file
 * only when an exclusive open fails, which shows that another handle still holds it. The first
 * resolved id is cached in a static field until ClearOwnedPluginSession or a test reset clears it.
 */
using System;
using System.IO;
using System.Text;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetrySessionIdProvider
    {
        /// <summary>
        /// Holds the first resolved id; while it is set, ResolveSessionId ignores the role passed
        /// in later calls.
        /// </summary>
        private static string cachedSessionId;
        /// <summary>
        /// Keeps the owner's handle open; disposing it releases the lock and, through
        /// DeleteOnClose, deletes the file.
        /// </summary>
        private static FileStream ownedSessionStream;
        private static string sessionFilePathOverride;

        internal static void ResetForTests()
        {
            ReleaseOwnedSessionFile();
            cachedSessionId = null;
            sessionFilePathOverride = null;
        }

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

            // The consumer's fallback GUID is not written anywhere, so two consumers with no
            // running owner get different ids.
            cachedSessionId = role switch
            {
                TelemetrySessionRole.PluginOwner => ResolveAsPluginOwner(),
                TelemetrySessionRole.Consumer => TryReadLockedSessionId() ?? Guid.NewGuid().ToString(),
                _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Unsupported telemetry session role.")
            };

            return cachedSessionId;
        }

        public static void ClearOwnedPluginSession()
        {
            // Releasing before clearing the cache makes the next owner call create a fresh file
            // instead of returning the old id.
            ReleaseOwnedSessionFile();
            cachedSessionId = null;
        }

        private static string ResolveAsPluginOwner()
        {
            // Becomes the owner if no one holds the file, otherwise adopts the holder's id, and
            // otherwise falls back to a fresh GUID that is not shared.
            if (TryCreateAndLockSession(out var createdSessionId))
            {
                return createdSessionId;
            }

            if (TryReadSessionId(GetSessionFilePath(), out var existingSessionId) &&
                !string.IsNullOrWhiteSpace(existingSessionId))
            {
                return existingSessionId;
            }

            return Guid.NewGuid().ToString();
        }

        private static string TryReadLockedSessionId()
        {
            var filePath = GetSessionFilePath();
            if (!File.Exists(filePath))
            {
                return null;
            }

            // A successful exclusive open means no other handle is open, so the file is a leftover
            // and its id is not reused.
            if (TryOpenExclusiveForProbe(filePath))
            {
                return null;
            }

            if (!TryReadSessionId(filePath, out var sessionId) || string.IsNullOrWhiteSpace(sessionId))
            {
                return null;
            }

            return sessionId;
        }

        private static bool TryCreateAndLockSession(out string sessionId)
        {
            sessionId = Guid.NewGuid().ToString();
            var filePath = GetSessionFilePath();
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            try
            {
                // FileMode.Create truncates any leftover file; FileShare.Read lets consumers read,
                // while a second owner's write open fails with IOException and this method returns
                // false.
                var stream = new FileStream(
                    filePath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    64,
                    FileOptions.DeleteOnClose);

                var bytes = Encoding.UTF8.GetBytes(sessionId);
                stream.Write(bytes, 0, bytes.Length);
                // Flush(true) pushes the id to disk before any reader opens the file.
                stream.Flush(true);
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
                // FileShare.None fails with IOException while any other handle is open, and a
                // denied access is treated the same way.
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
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

        private static bool TryReadSessionId(string filePath, out string sessionId)
        {
            sessionId = null;

            try
            {
                // Sharing ReadWrite and Delete is what allows opening a file that another handle
                // holds with write access and delete-on-close.
                using var stream = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                sessionId = reader.ReadToEnd().Trim();
                return !string.IsNullOrWhiteSpace(sessionId);
            }
            catch
            {
                // Any failure, such as a missing or vanished file, reads as no id.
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
                // Best-effort cleanup only.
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

            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Used unless a test has set a non-empty override.
            return Path.Combine(localAppData, "Temp", "Zalsavex", ".session");
        }
    }
}
