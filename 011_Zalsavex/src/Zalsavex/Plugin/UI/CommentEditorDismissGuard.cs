/*
 * Requires two dismiss attempts within a timeout (one second by default) before reporting that
 * dismissal should proceed; a second attempt that comes too late starts a new window instead.
 */
using System;

namespace Zalsavex.Plugin.UI
{
    internal class CommentEditorDismissGuard
    {
        private readonly TimeSpan timeout;
        private DateTime? firstAttemptUtc;

        public CommentEditorDismissGuard(TimeSpan timeout)
        {
            this.timeout = timeout;
        }

        public CommentEditorDismissGuard() : this(TimeSpan.FromSeconds(1))
        {
        }

        public bool ShouldDismiss()
        {
            var now = DateTime.UtcNow;
            // With the one-second default, attempts at 0.0 s and 0.8 s return false and then true.
            // Attempts at 0.0 s and 1.5 s both return false, and the second one restarts the wait.
            if (firstAttemptUtc.HasValue && (now - firstAttemptUtc.Value) <= timeout)
            {
                Reset();
                return true;
            }

            firstAttemptUtc = now;
            return false;
        }

        public void Reset()
        {
            firstAttemptUtc = null;
        }
    }
}
