/*
 * Pairs a named data publisher with a flag for returning when there are no changes. The
 * constructor passes the name and the publisher to ThrowIfNull before storing them.
 */
using Zalsavex.Plugin.Core.Utils;

namespace Zalsavex.Plugin.Core.Publishing
{
  public class DataPublisherConfig
  {
    public string Name { get; }
    public bool ReturnIfNoChanges { get; }
    public IDataPublisher Publisher { get; }

    public DataPublisherConfig(string name, bool returnIfNoChanges, IDataPublisher publisher)
    {
      ValidationExtensions.ThrowIfNull(name, nameof(name));
      ValidationExtensions.ThrowIfNull(publisher, nameof(publisher));
      Name = name;
      ReturnIfNoChanges = returnIfNoChanges;
      Publisher = publisher;
    }
  }
}
