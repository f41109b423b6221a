/*
 * Reports dismissal only on a second attempt within the timeout, which defaults to one second: a
 * first or late attempt records the UTC time and returns false, and a timely second attempt clears
 * it.
 */
namespace Zalsavex.Plugin.UI;

internal class CommentEditorDismissGuard
{
    private readonly TimeSpan timeout;
    private DateTime? firstAttemptUtc;

    public CommentEditorDismissGuard(TimeSpan timeout)
    {
        this.timeout = timeout;
    }

    public CommentEditorDismissGuard()
        : this(TimeSpan.FromSeconds(1.0d))
    {
    }

    public bool ShouldDismiss()
    {
        var now = DateTime.UtcNow;
        if (this.firstAttemptUtc.HasValue && now - this.firstAttemptUtc.Value <= this.timeout)
        {
            this.Reset();
            return true;
        }

        this.firstAttemptUtc = now;
        return false;
    }

    public void Reset()
    {
        this.firstAttemptUtc = null;
    }
}
