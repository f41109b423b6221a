/*
 * Keeps one streaming state per document in a dictionary and tracks which document is active.
 * Derived classes supply state creation, clearing and titles. The base raises OnStateCreated after
 * adding a state and OnStateRemoving before clearing and removing one. It raises
 * OnActiveDocumentChanged when SwitchActiveState changes or clears the active document. Keys are
 * matched with the document type's own equality.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Streaming;

/// <summary>
/// Maintains a map of documents to streaming states.
/// </summary>
/// <typeparam name="TDocument">The document type.</typeparam>
/// <typeparam name="TStreamingState"> The streaming state type.</typeparam>
public abstract class StreamingStateMapBase<TDocument, TStreamingState>
    : IDisposable
    where TDocument : class
    where TStreamingState : StreamingState
{
    private readonly ILogger logger;
    private readonly Dictionary<TDocument, TStreamingState> streamingStatesMap;
    private TDocument? activeDocument;

    /// <summary>
    /// These are live views of the dictionary, so creating or deleting states while enumerating
    /// them throws.
    /// </summary>
    public IEnumerable<TDocument> Documents => streamingStatesMap.Keys;

    public IEnumerable<TStreamingState> StreamingStates => streamingStatesMap.Values;

    /// <summary>
    /// Reads through the indexer, so it throws if the active key has no stored state.
    /// </summary>
    public TStreamingState? Active => activeDocument is not null ? this[activeDocument] : null;

    public delegate void OnActiveDocumentChangedDelegate();

    public event OnActiveDocumentChangedDelegate? OnActiveDocumentChanged;

    public delegate void OnStateCreatedDelegate(TStreamingState state);

    public event OnStateCreatedDelegate? OnStateCreated;

    public delegate void OnStateRemovingDelegate(TStreamingState state);

    public event OnStateRemovingDelegate? OnStateRemoving;

    protected StreamingStateMapBase(ILogger logger)
    {
        this.logger = logger;
        streamingStatesMap = new();
    }

    public void Dispose()
    {
        // ToList takes a snapshot because DeleteStreamingState removes entries while the loop
        // runs.
        foreach (var kvp in streamingStatesMap.ToList())
        {
            DeleteStreamingState(kvp.Key);
        }

        GC.SuppressFinalize(this);
    }

    public TStreamingState this[TDocument key]
    {
        get
        {
            if (streamingStatesMap.TryGetValue(key, out var streamingState))
            {
                return streamingState;
            }

            throw new InvalidOperationException($"Streaming state for the key: {GetTitle(key)} is not stored.");
        }
    }

    public void ActivateState(TDocument key)
    {
        // Sets the key without checking that a state exists and without raising
        // OnActiveDocumentChanged.
        activeDocument = key;
    }

    public bool HasState(TDocument key)
    {
        return streamingStatesMap.ContainsKey(key);
    }

    public bool SwitchActiveState(TDocument? key)
    {
        // A null key always clears the active document and raises the event, even if none was
        // active.
        if (key == null)
        {
            activeDocument = null;
            OnActiveDocumentChanged?.Invoke();
            return true;
        }

        if (!streamingStatesMap.TryGetValue(key, out var _))
        {
            return false;
        }

        // Returns true only for an actual change; an unknown key (checked above) or the already
        // active key returns false with no event.
        if (activeDocument == null || !activeDocument.Equals(key))
        {
            logger?.LogInformation("Switching the active state to {Title}", GetTitle(key));
            activeDocument = key;
            OnActiveDocumentChanged?.Invoke();
            return true;
        }

        return false;
    }

    public TStreamingState CreateStreamingState(TDocument key)
    {
        key.ThrowIfNull(nameof(key));
        // Dictionary.Add throws on a duplicate key after CreateState has run, so the new state is
        // dropped without OnStateCreated.
        var streamingState = CreateState(key);
        streamingStatesMap.Add(key, streamingState);
        OnStateCreated?.Invoke(streamingState);
        return streamingState;
    }

    public void DeleteStreamingState(TDocument key)
    {
        key.ThrowIfNull(nameof(key));
        if (!streamingStatesMap.TryGetValue(key, out var streamingState))
        {
            throw new InvalidOperationException($"The document with title {GetTitle(key)} is not stored.");
        }

        // Handlers run while the state is still stored and not yet cleared.
        OnStateRemoving?.Invoke(streamingState);
        ClearState(streamingState);
        streamingStatesMap.Remove(key);
        // Deleting the active document clears it without raising OnActiveDocumentChanged.
        if (activeDocument != null && activeDocument.Equals(key))
        {
            activeDocument = null;
        }
    }

    /// <summary>
    /// Gets a human-readable title for the document key, which can be displayed in logs or UI.
    /// </summary>
    protected abstract string GetTitle(TDocument key);

    /// <summary>
    /// Creates a new streaming state.
    /// </summary>
    protected abstract TStreamingState CreateState(TDocument key);

    /// <summary>
    /// Clears the streaming state.
    /// </summary>
    protected abstract void ClearState(TStreamingState state);
}
