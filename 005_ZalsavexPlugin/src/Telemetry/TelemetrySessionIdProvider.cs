/*
 * Settles the session ID shared by cooperating processes of one user through a session file. A
 * PluginOwner creates the file, writes a new GUID and keeps it open in a static stream; that open
 * handle is the lock, and DeleteOnClose removes the file once the stream closes. A Consumer reads
 * the ID only when a probe shows the file is still held, otherwise it takes a random GUID. The
 * result is cached in a static field, so the role passed on later calls is ignored until
 * ClearOwnedPluginSession or a test reset clears it.
 */
using System;
using System.IO;
using System.Text;

namespace Zalsavex.Plugin.Telemetry
{
    public static class TelemetrySessionIdProvider
    {
        private static String cachedSessionId;
        /// <summary>
        /// Held open for the whole owner session; disposing it releases the lock and deletes the
        /// file.
        /// </summary>
        private static FileStream ownedSessionStream;
        private static String sessionFilePathOverride;

        internal static void ResetForTests()
        {
            // Releases the owned file first so the next test starts with no file held by this
            // process.
            ReleaseOwnedSessionFile();
            cachedSessionId = null;
            sessionFilePathOverride = null;
        }

        internal static void ClearCacheForTests()
        {
            cachedSessionId = null;
        }

        internal static void SetSessionFilePathForTests(String filePath)
        {
            sessionFilePathOverride = filePath;
        }

        public static String ResolveSessionId(TelemetrySessionRole role)
        {
            if (!String.IsNullOrEmpty(cachedSessionId))
            {
                return cachedSessionId;
            }

            switch (role)
            {
                case TelemetrySessionRole.PluginOwner:
                    cachedSessionId = ResolveAsPluginOwner();
                    break;
                case TelemetrySessionRole.Consumer:
                    // A consumer never creates the file; without a held file it gets a GUID of its
                    // own that no other process shares.
                    cachedSessionId = TryReadLockedSessionId() ?? Guid.NewGuid().ToString();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(role), role, "Unsupported telemetry session role.");
            }

            return cachedSessionId;
        }

        public static void ClearOwnedPluginSession()
        {
            ReleaseOwnedSessionFile();
            cachedSessionId = null;
        }

        private static String ResolveAsPluginOwner()
        {
            if (TryCreateAndLockSession(out String createdSessionId))
            {
                return createdSessionId;
            }

            // Creation fails while another owner holds the file, so this process joins that
            // owner's session by reading its ID.
            if (TryReadSessionId(GetSessionFilePath(), out String existingSessionId) && !String.IsNullOrWhiteSpace(existingSessionId))
            {
                return existingSessionId;
            }

            // Neither creating nor reading worked; this GUID is not written anywhere, so no
            // consumer can share it.
            return Guid.NewGuid().ToString();
        }

        private static String TryReadLockedSessionId()
        {
            String filePath = GetSessionFilePath();
            // A missing file means no owner, and the caller falls back to its own GUID.
            if (!File.Exists(filePath))
            {
                return null;
            }

            // An existing file alone does not mean an owner holds it: a crashed PluginOwner
            // leaves a file that can still be opened exclusively.
            if (TryOpenExclusiveForProbe(filePath))
            {
                return null; // owner crashed or file is stale
            }

            return TryReadSessionId(filePath, out String sessionId) && !String.IsNullOrWhiteSpace(sessionId)
                ? sessionId
                : null;
        }

        private static Boolean TryCreateAndLockSession(out String sessionId)
        {
            sessionId = Guid.NewGuid().ToString();
            String filePath = GetSessionFilePath();
            String directory = Path.GetDirectoryName(filePath);
            if (!String.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            try
            {
                // FileMode.Create creates or truncates the file; FileShare.Read lets others read
                // but makes any later writer, including a second owner, fail with a sharing
                // violation, which the IOException catch turns into false.
                var stream = new FileStream(
                    filePath,
                    FileMode.Create,
                    FileAccess.ReadWrite,
                    FileShare.Read,
                    bufferSize: 64,
                    options: FileOptions.DeleteOnClose);

                Byte[] content = Encoding.UTF8.GetBytes(sessionId);
                stream.Write(content, 0, content.Length);
                // A GUID string is 36 ASCII bytes, less than the 64-byte buffer, so without this
                // flush the bytes would stay in the stream's buffer and readers would find an
                // empty file.
                stream.Flush(flushToDisk: true);
                // Keeping the stream in a static field keeps the handle, and with it the lock and
                // the file, alive until ReleaseOwnedSessionFile.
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

        private static Boolean TryOpenExclusiveForProbe(String filePath)
        {
            try
            {
                // Succeeds only if no other handle is open on the file, since FileShare.None
                // shares nothing; an IOException, such as a sharing violation from a live owner,
                // means the file is held.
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

        private static Boolean TryReadSessionId(String filePath, out String sessionId)
        {
            sessionId = null;

            try
            {
                // FileShare.ReadWrite and Delete must be granted because the owner's handle has
                // write access and was opened with DeleteOnClose; without them the open fails
                // while the owner is alive.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    // Trims whitespace; an empty or blank file counts as a failed read.
                    sessionId = reader.ReadToEnd().Trim();
                    return !String.IsNullOrWhiteSpace(sessionId);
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
                // Best effort cleanup; DeleteOnClose removes the file when the stream closes.
            }
            finally
            {
                // Cleared even when disposing threw, so a later release does not touch the old
                // stream.
                ownedSessionStream = null;
            }
        }

        private static String GetSessionFilePath()
        {
            // The test override wins whenever it is set to a non-empty path.
            if (!String.IsNullOrEmpty(sessionFilePathOverride))
            {
                return sessionFilePathOverride;
            }

            // The default path sits under %LOCALAPPDATA%\Temp\Zalsavex, so it is per user. Only
            // processes of the same user share a session.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Temp", "Zalsavex", ".session");
        }
    }
}
