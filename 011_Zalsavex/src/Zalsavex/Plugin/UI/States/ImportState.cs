using System;
using System.Threading;
using Zalsavex.Plugin.Core.Import.Progress;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.UI.States
{
    /// <summary>
    /// One import of a model into the host document: what is imported, its cancellation, and the
    /// last progress it reported, so a panel that attaches later can show where it stands.
    /// </summary>
    public class ImportState
    {
        private readonly CancellationTokenSource cancellationSource;

        public ImportState(DomainProject project, Guid modelId, string assetName, CancellationTokenSource cancellationSource)
        {
            Project = project;
            ModelId = modelId;
            AssetName = assetName;
            this.cancellationSource = cancellationSource;
        }

        /// <summary>
        /// Raised with every step the importer reports.
        /// </summary>
        public event Action<IProgress> ProgressChanged;

        public DomainProject Project { get; }

        public Guid ModelId { get; }

        public string AssetName { get; }

        public CancellationToken CancellationToken => cancellationSource.Token;

        /// <summary>
        /// Set by the panel that shows this import; the host calls it to detach that panel, e.g.
        /// before the import moves to another document.
        /// </summary>
        public Action Unbind { get; set; }

        public IProgress LastProgress { get; private set; }

        public string ProgressText { get; private set; }

        public double ProgressValue { get; private set; }

        /// <summary>
        /// The importer's progress callback.
        /// </summary>
        public void Report(IProgress progress)
        {
            LastProgress = progress;
            ProgressChanged?.Invoke(progress);
        }

        /// <summary>
        /// Keeps the text and value last shown for this import.
        /// </summary>
        public void Remember(string text, double value)
        {
            ProgressText = text;
            ProgressValue = value;
        }

        public void Cancel()
        {
            try
            {
                cancellationSource.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // The import already ended and released its source.
            }
        }
    }
}
