/*
 * Connects Rhino geometry streaming to the core recovery interface. It exposes the single Rhino
 * streaming state, stops through the publishing service, and restarts by reporting a start and
 * calling StartStream. When no document is open it does nothing. The state argument is ignored in
 * both methods.
 */
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Owned;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Streaming;

internal sealed class RhinoStreamRecoveryHost :
    Core.Streaming.IStreamRecoveryHost
{
    private readonly RhinoStreamingState streamingState;
    private readonly GeometryPublishingService geometryPublishingService;

    public RhinoStreamRecoveryHost(RhinoStreamingState streamingState, GeometryPublishingService geometryPublishingService)
    {
        this.streamingState = streamingState.ThrowIfNull();
        this.geometryPublishingService = geometryPublishingService.ThrowIfNull();
    }

    public IEnumerable<StreamingState> GetStreamStates()
    {
        yield return streamingState;
    }

    public void StopStream(StreamingState state)
    {
        geometryPublishingService.StopStream();
    }

    public Task RestartStreamAsync(StreamingState state)
    {
        if (RhinoDoc.ActiveDoc is null)
        {
            return Task.CompletedTask;
        }

        streamingState.StreamProgressReporter.ReportStartingStreaming(ConversionType.Geometry);
        // StartStream only logs if a session source is still set, so a restart has effect only
        // after StopStream has cleared it.
        geometryPublishingService.StartStream();
        return Task.CompletedTask;
    }
}
