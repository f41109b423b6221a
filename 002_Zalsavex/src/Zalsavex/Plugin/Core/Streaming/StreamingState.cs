using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Zalsavex.Plugin.Core.UI.ViewModels;

namespace Zalsavex.Plugin.Core.Streaming
{
    /// <summary>
    /// The current project streaming state.
    /// </summary>
    public abstract class StreamingState : CacheSerializable<DeserializationArguments>, INotifyPropertyChanged
    {
        private Guid? documentId;
        private long projectId;
        private Guid boardId;
        private Guid geometryAssetId;
        private bool streamEnabled;
        private bool publishEnabled;
        private string projectName = "";
        private string assetName = string.Empty;
        protected DocumentStorageData documentStorageData;
        protected readonly ILogger logger;

        /// <summary>
        /// Current project ViewModel.
        /// </summary>
        public abstract NoodleProjectViewModel ProjectViewModel { get; }


        /// <summary>
        /// The Rhino document id.
        /// </summary>
        public Guid? DocumentId
        {
            get => documentId;
            set => SetProperty(ref documentId, value);
        }

        /// <summary>
        /// The organization id.
        /// </summary>
        public Guid? OrganizationId
        {
            // The organization id is kept on the project view model, so this getter and setter
            // require ProjectViewModel to be non-null.
            get => ProjectViewModel.OrganizationId;
            set => ProjectViewModel.OrganizationId = value;
        }

        /// <summary>
        /// The current project id.
        /// </summary>
        public long ProjectId
        {
            get => projectId;
            set
            {
                // PluginEvents.NotifyProjectChanged fires only when the id actually changes, so
                // assigning the same id does not raise the event.
                if (SetProperty(ref projectId, value))
                {
                    PluginEvents.NotifyProjectChanged();
                }
            }
        }

        /// <summary>
        /// The current project name.
        /// </summary>
        public string ProjectName
        {
            get => projectName;
            set => SetProperty(ref projectName, value);
        }

        /// <summary>
        /// The current asset name.
        /// </summary>
        public string AssetName
        {
            get => assetName;
            set => SetProperty(ref assetName, value);
        }

        /// <summary>
        /// The current board id.
        /// </summary>
        public Guid ProjectBoardId
        {
            get => boardId;
            set => SetProperty(ref boardId, value);
        }

        /// <summary>
        /// The current streamed asset id.
        /// </summary>
        public Guid GeometryAssetId
        {
            get => geometryAssetId;
            set => SetProperty(ref geometryAssetId, value);
        }

        /// <summary>
        /// Indicates whether the stream is enabled.
        /// </summary>
        public bool StreamEnabled
        {
            get => streamEnabled;
            set
            {
                // The streaming notification fires only on a real change, so Reset on an already
                // stopped state raises nothing.
                if (SetProperty(ref streamEnabled, value))
                {
                    PluginEvents.NotifyStreamingChanged(this, StreamEnabled);
                }
            }
        }

        /// <summary>
        /// Indicates whether the publish is enabled.
        /// </summary>
        public bool PublishEnabled
        {
            get => publishEnabled;
            set
            {
                // As with streaming, the publishing notification fires only when the flag flips.
                if (SetProperty(ref publishEnabled, value))
                {
                    PluginEvents.NotifyPublishingChanged(this, PublishEnabled);
                }
            }
        }

        /// <summary>
        /// Indicates whether we have storage data (e.g. after recovery from a Rhino migration).
        /// </summary>
        public bool HasStorageData { get; protected set; }

        /// <summary>
        /// Indicates whether the document ID and project ID don't match after a Rhino migration.
        /// </summary>
        public bool StorageDataSaveRequired => HasStorageData && documentStorageData != null
                                                              ? documentStorageData.DocumentId != DocumentId
                                                              : true;

        /// <summary>
        /// The original path of the document. This should be used as a point of reference, as <see cref="RhinoDoc.Path"/>
        /// is observed to have a C: prefix even when on a different drive. Also, the casing of the path is observed to be
        /// dependent on context, so comparisons should be done in a case-insensitive manner.
        /// </summary>
        public string OriginalDocumentPath { get; set; }

        /// <summary>
        /// Indicates that the property value has been changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        protected StreamingState(ILogger logger = null)
        {
            this.logger = logger ?? NullLogger.Instance;
        }

        /// <summary>
        /// Gets data that will be saved into the document.
        /// </summary>
        public DocumentStorageData GetStorageData()
        {
            // A null DocumentId is stored as Guid.Empty, which SetStorageData then reads back as
            // "no storage data".
            var storageData = new DocumentStorageData
            {
                DocumentId = DocumentId ?? Guid.Empty
            };
            return storageData;
        }

        /// <summary>
        /// Sets storage data from the document storage after Rhino migration.
        /// </summary>
        /// <param name="storageData">The <see cref="DocumentStorageData"/> that contains Document and Board ID.</param>
        public void SetStorageData(DocumentStorageData storageData)
        {
            // Null storage data and a Guid.Empty id are treated the same way: the stored data is
            // dropped and DocumentId becomes null.
            if (storageData == null ||
                storageData.DocumentId == Guid.Empty)
            {
                HasStorageData = false;
                documentStorageData = null;
                ResetDocumentId();
            }
            else
            {
                // The loaded id replaces the current DocumentId, so StorageDataSaveRequired is
                // false until DocumentId changes again.
                HasStorageData = true;
                documentStorageData = storageData;
                DocumentId = storageData.DocumentId;
                logger.LogInformation("Document storage data is loaded: {StorageData}", storageData.ToString());
            }
        }

        /// <summary>
        /// Logs current streaming state parameters.
        /// </summary>
        /// <returns>The full current streaming state in format "project {name} ({id}), board id: {id}, geometry asset id: {id}, document id: {id}".</returns>
        public override string ToString()
        {
            return $"project {ProjectName} ({ProjectId}), board id: {ProjectBoardId}, geometry asset id: {GeometryAssetId}, document id: {DocumentId}";
        }

        /// <summary>
        /// Resets existing streaming state.
        /// </summary>
        public virtual void Reset()
        {
            // The flags are cleared before the metadata, so their change events see a state whose
            // project fields are still set.
            StreamEnabled = false;
            PublishEnabled = false;
            OriginalDocumentPath = null;
            ResetMetadata();
        }

        /// <summary>
        /// Resets current streaming state without switching stream and publish flags.
        /// </summary>
        public virtual void ResetMetadata()
        {
            // Zero, empty names and Guid.Empty are the "no project" values, and the same values
            // are written to the cache as-is.
            ProjectId = 0;
            ProjectName = "";
            AssetName = string.Empty;
            ProjectBoardId = Guid.Empty;
            GeometryAssetId = Guid.Empty;
        }

        /// <summary>
        /// Resets document id.
        /// </summary>
        public void ResetDocumentId()
        {
            DocumentId = null;
            logger.LogInformation("Document id is reset to null.");
        }

        public FingerprintValidationOptions GetFingerprintOptions(bool checkFingerprints, string currentPath, Fingerprint fingerprint)
        {
            // CheckPath is true when either path is unknown. Otherwise it needs a
            // case-insensitive match, so "C:\a.3dm" against "c:\a.3dm" gives true.
            var result = new FingerprintValidationOptions(fingerprint)
            {
                CheckFingerprints = checkFingerprints,
                CheckPath = OriginalDocumentPath == null || string.IsNullOrEmpty(currentPath)
                            || OriginalDocumentPath.Equals(currentPath, StringComparison.OrdinalIgnoreCase)
            };
            return result;
        }

        /// <summary>
        /// Writes data to cache.
        /// </summary>
        /// <param name="writer">The stream to write data.</param>
        protected override void WriteData(BinaryWriter writer)
        {
            // The field order must match GetData1 exactly. A null organization id is written as
            // Guid.Empty, and GetData1 maps it back to null.
            writer.Write(OrganizationId ?? Guid.Empty);
            writer.Write(ProjectId);
            writer.Write(ProjectName);
            writer.Write(ProjectBoardId);
            writer.Write(GeometryAssetId);
        }

        /// <summary>
        /// Reads cache data from the file.
        /// </summary>
        /// <param name="reader">The stream to read data.</param>
        /// <param name="arguments">The arguments used to deserialize cache.</param>
        protected override void GetData(BinaryReader reader, DeserializationArguments arguments)
        {
            // Passing the declaring type makes the lookup search StreamingState's own versioned
            // readers, not a subclass's.
            InvokeGetDataMethod(MethodBase.GetCurrentMethod().DeclaringType, reader, arguments);
        }

        /// <summary>
        /// This reader handles cache version 1 and any newer version that has no higher-numbered
        /// reader on this type.
        /// </summary>
        [CacheVersion(1)]
        // ReSharper disable once UnusedParameter.Local
        private void GetData1(BinaryReader reader, DeserializationArguments _)
        {
            var organizationId = reader.ReadGuid();
            // Guid.Empty on disk means "no organization", which restores the null that WriteData
            // flattened.
            OrganizationId = organizationId != Guid.Empty ? organizationId : (Guid?)null;
            ProjectId = reader.ReadInt64();
            ProjectName = reader.ReadString();
            ProjectBoardId = reader.ReadGuid();
            GeometryAssetId = reader.ReadGuid();
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // field.Equals needs a non-null field. A null string or null Guid? here throws
            // NullReferenceException. The string fields start non-null for this reason.
            if (field.Equals(value))
            {
                return false;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }
}
