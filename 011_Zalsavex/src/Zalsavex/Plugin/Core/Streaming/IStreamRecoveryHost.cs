/*
 * Lets a caller enumerate stream states, then stop one or restart it asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Streaming;

public interface IStreamRecoveryHost
{
    IEnumerable<StreamingState> GetStreamStates();

    void StopStream(StreamingState state);

    Task RestartStreamAsync(StreamingState state);
}
