/*
 * Bundles a created stream task with its Revit document node and the creation settings it was
 * built from. The constructor's documentState argument is stored as DocumentNode.
 */
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Revit.Extracting.Model;

namespace Zalsavex.Plugin.Revit.Streaming;

internal class StreamTaskCreationResult
{
    public IStreamTask StreamTask { get; }
    public RevitMainDocumentNode DocumentNode { get; }
    public StreamTaskCreationInfo CreationContext { get; }

    public StreamTaskCreationResult(IStreamTask streamTask, RevitMainDocumentNode documentState, StreamTaskCreationInfo creationContext)
    {
        StreamTask = streamTask;
        DocumentNode = documentState;
        CreationContext = creationContext;
    }
}
