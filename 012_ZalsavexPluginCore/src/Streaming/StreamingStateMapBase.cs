/*
 * Maps each document to its streaming state and tracks one active document. Derived classes
 * create, clear and title the states. CreateStreamingState and DeleteStreamingState raise the
 * created and removing events. SwitchActiveState raises the active-document event only when the
 * active document actually changes. Deleting the active document clears the active key without
 * raising that event.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Streaming;

public abstract class StreamingStateMapBase<TDocument, TStreamingState> : IDisposable
    where TDocument : class
    where TStreamingState : StreamingState
{
    private readonly ILogger? logger;

    private readonly Dictionary<TDocument, TStreamingState> streamingStatesMap;

    private TDocument? activeDocument;

    public delegate void OnActiveDocumentChangedDelegate();

    public delegate void OnStateCreatedDelegate(TStreamingState state);

    public delegate void OnStateRemovingDelegate(TStreamingState state);

    public event OnActiveDocumentChangedDelegate? OnActiveDocumentChanged;
    public event OnStateCreatedDelegate? OnStateCreated;
    public event OnStateRemovingDelegate? OnStateRemoving;

    protected abstract string GetTitle(TDocument key);

    protected abstract TStreamingState CreateState(TDocument key);

    protected abstract void ClearState(TStreamingState state);

    protected StreamingStateMapBase(ILogger? logger)
    {
        this.logger = logger;
        streamingStatesMap = new Dictionary<TDocument, TStreamingState>();
    }

    public void Dispose()
    {
        // The keys are copied first because DeleteStreamingState removes entries from the
        // dictionary.
        foreach (var key in streamingStatesMap.Keys.ToList())
        {
            DeleteStreamingState(key);
        }

        GC.SuppressFinalize(this);
    }

    public IEnumerable<TDocument> Documents => streamingStatesMap.Keys;
    public IEnumerable<TStreamingState> StreamingStates => streamingStatesMap.Values;

    public TStreamingState Active
    {
        // Null when no document is active; throws through the indexer if the active document has
        // no stored state.
        get => activeDocument == null
            ? default
            : this[activeDocument];
    }

    public TStreamingState this[TDocument key]
    {
        get
        {
            if (streamingStatesMap.TryGetValue(key, out var state))
            {
                return state;
            }

            throw new InvalidOperationException($"Streaming state for the key: {GetTitle(key)} is not stored.");
        }
    }

    /// <summary>
    /// Sets the key without checking that it is stored and without raising OnActiveDocumentChanged.
    /// </summary>
    public void ActivateState(TDocument key)
    {
        activeDocument = key;
    }

    public bool HasState(TDocument key)
    {
        return streamingStatesMap.ContainsKey(key);
    }

    public bool SwitchActiveState(TDocument key)
    {
        // Clearing the active document always raises the event, even when no document was active.
        if (key == null)
        {
            activeDocument = default;
            OnActiveDocumentChanged?.Invoke();
            return true;
        }

        // Unknown documents leave the active one unchanged and return false.
        if (!streamingStatesMap.TryGetValue(key, out _))
        {
            return false;
        }

        // Do not call OnActiveDocumentChanged for the same document
        if (activeDocument != null && activeDocument.Equals(key))
        {
            return false;
        }

        logger?.LogInformation("Switching the active state to {Title}", GetTitle(key));

        activeDocument = key;
        OnActiveDocumentChanged?.Invoke();
        return true;
    }

    public TStreamingState CreateStreamingState(TDocument key)
    {
        key.ThrowIfNull(nameof(key));

        TStreamingState state = CreateState(key);

        // Add throws on a duplicate key after CreateState has already run; the event fires only
        // after the state is stored.
        streamingStatesMap.Add(key, state);
        OnStateCreated?.Invoke(state);

        return state;
    }

    public void DeleteStreamingState(TDocument key)
    {
        key.ThrowIfNull(nameof(key));
        if (!streamingStatesMap.TryGetValue(key, out var state))
        {
            throw new InvalidOperationException($"The document with title {GetTitle(key)} is not stored.");
        }

        // Raised before the state is cleared and removed, so handlers still find it in the map.
        OnStateRemoving?.Invoke(state);
        ClearState(state);
        streamingStatesMap.Remove(key);

        if (activeDocument != null && activeDocument.Equals(key))
        {
            activeDocument = null;
        }
    }
}
