/*
 * Gives progress reporters a protected logger, substituting the no-op NullLogger when the
 * constructor gets null.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Zalsavex.Plugin.Core.Progress
{
  public abstract class StreamProgressReporterBase
  {
    protected ILogger Logger { get; }

    protected StreamProgressReporterBase(ILogger logger = null)
    {
      Logger = logger ?? NullLogger.Instance;
    }
  }
}
