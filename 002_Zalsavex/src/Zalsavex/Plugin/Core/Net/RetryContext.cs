using System;

namespace Zalsavex.Plugin.Core.Net
{
  public class RetryContext
  {
    /// <summary>
    /// The exception from the failed attempt, if the caller records it.
    /// </summary>
    public Exception Exception { get; set; }

    /// <summary>
    /// Gets the index of the current retry.
    /// </summary>
    /// <remarks>Index starts from 1.</remarks>
    public int CurrentRetryAttempt { get; set; } = 1;
  }
}
