using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Core.Streaming
{
    /// <summary>
    /// The document and streaming state to be stored inside custom map.
    /// </summary>
    /// <typeparam name="TDocument">The document as TKey inside map.</typeparam>
    /// <typeparam name="TStreamingState">The streaming state as value to be stored.</typeparam>
    public abstract class StreamingStateMapBase<TDocument, TStreamingState> : IDisposable
        where TDocument : class
        where TStreamingState : StreamingState
    {
        private readonly ILogger logger;
        private readonly Dictionary<TDocument, TStreamingState> streamingStatesMap;
        private TDocument activeDocument;

        public IEnumerable<TDocument> Documents => streamingStatesMap.Keys;

        public IEnumerable<TStreamingState> StreamingStates => streamingStatesMap.Values;

        /// <summary>
        /// A document activated without a stored state makes this getter throw
        /// InvalidOperationException rather than return null.
        /// </summary>
        public TStreamingState ActiveState => activeDocument == null ? default(TStreamingState) : this[activeDocument];

        /// <summary>
        /// Gets document title.
        /// </summary>
        /// <param name="key">The document instance.</param>
        /// <returns>The document title.</returns>
        protected abstract string GetTitle(TDocument key);

        /// <summary>
        /// Creates custom state.
        /// </summary>
        /// <param name="key">The document instance.</param>
        /// <returns>The new streaming state.</returns>
        protected abstract TStreamingState CreateState(TDocument key);

        /// <summary>
        /// Clears custom state.
        /// </summary>
        /// <param name="state">Streaming state to be cleared.</param>
        protected abstract void ClearState(TStreamingState state);

        /// <summary>
        /// Constructs new streaming state map.
        /// </summary>
        protected StreamingStateMapBase(ILogger logger)
        {
            this.logger = logger;
            streamingStatesMap = new Dictionary<TDocument, TStreamingState>();
        }

        /// <summary>
        /// Clears storage.
        /// </summary>
        public void Dispose()
        {
            // Keys are copied into a list first because DeleteStreamingState removes entries, and
            // removing while enumerating the live key collection would throw.
            foreach (TDocument key in streamingStatesMap.Keys.ToList())
            {
                DeleteStreamingState(key);
            }
            GC.SuppressFinalize(this);
        }

        public TStreamingState this[TDocument key]
        {
            get
            {
                if (streamingStatesMap.TryGetValue(key, out TStreamingState state))
                {
                    return state;
                }

                // Reading a key that is not stored throws instead of returning null, so callers
                // should check HasState first.
                throw new InvalidOperationException(
                    $"Streaming state for the key: {GetTitle(key)} is not stored.");
            }
        }

        public void ActivateState(TDocument key)
        {
            // Unlike SwitchActiveState, this skips the membership check and raises no
            // document-changed event.
            this.activeDocument = key;
        }

        public bool HasState(TDocument key)
        {
            return streamingStatesMap.ContainsKey(key);
        }

        /// <summary>
        /// Set state by document.
        /// </summary>
        /// <param name="key">The document instance.</param>
        /// <returns>True if state is changed.</returns>
        public bool SwitchActiveState(TDocument key)
        {
            // A null key clears the active document and always reports a change, even if nothing
            // was active.
            if (key == null)
            {
                activeDocument = null;
                PluginEvents.NotifyDocumentChanged();
                return true;
            }
            // An unknown document leaves the active state untouched and returns false.
            if (!streamingStatesMap.TryGetValue(key,
                out TStreamingState state))
            {
                return false;
            }

            if (activeDocument == null || !activeDocument.Equals(key))
            {
                logger?.LogInformation(
                    "Switching the active state to {Title}", GetTitle(key));
                activeDocument = key;
                PluginEvents.NotifyDocumentChanged();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates new streaming state.
        /// </summary>
        /// <param name="key">The document instance.</param>
        /// <returns>The new streaming state.</returns>
        public TStreamingState CreateStreamingState(TDocument key)
        {
            key.ThrowIfNull(nameof(key));
            var newState = CreateState(key);
            // Dictionary.Add throws for a document that already has a state, so one document maps
            // to at most one state.
            streamingStatesMap.Add(key, newState);
            return newState;
        }

        /// <summary>
        /// Clears existing streaming state and removes it from map.
        /// </summary>
        /// <param name="key">The document instance.</param>
        public void DeleteStreamingState(TDocument key)
        {
            key.ThrowIfNull(nameof(key));
            if (!streamingStatesMap.TryGetValue(key, out TStreamingState state))
            {
                throw new InvalidOperationException(
                    $"The document with title {GetTitle(key)} is not stored.");
            }

            // The state is cleared before removal, so ClearState still sees it stored in the map.
            ClearState(state);
            streamingStatesMap.Remove(key);
        }
    }
}
