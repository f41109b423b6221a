/*
 * Connects a project view model to an embedded web page by passing JavaScript back and forth
 * through the Messenger. Events from the page arrive as BrowserJavaScriptMessageReceivedMessage.
 * They are sorted by event name and turned into calls on the model's commands. In the other
 * direction, changes to the model's properties and to its Projects collection trigger Set methods.
 * Each Set method builds an Almetia.Send… script call and hands it to ExecuteScriptAsync. That
 * method sends nothing until the page has reported it is ready, and scripts produced earlier are
 * dropped, not queued. Assigning Data swaps the event subscriptions and then pushes the whole
 * state through RefreshView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.UI.Commands;
using Zalsavex.Plugin.Core.UI.Messaging;
using Zalsavex.Plugin.Core.UI.ViewModels;
using Comment = Almetia.Core.Serialization.Json.Model.Comment;
using IAlmetiaObject = Almetia.Core.Serialization.Json.Model.IAlmetiaObject;

namespace Zalsavex.Plugin.Core.UI.Views
{
    /// <summary>
    /// Has no visual element of its own; all of its output is script strings sent to the browser,
    /// and all of its input is page events received through the Messenger.
    /// </summary>
    public class NoodleProjectView
    {
        /// <summary>
        /// Becomes true on the first noodleAppReadyEvent and is never reset in this class. The
        /// ready event itself pushes no state, so only later changes or a later RefreshView reach
        /// the page.
        /// </summary>
        private bool isNoodleAppReady;
        private NoodleProjectViewModel projectModel;
        /// <summary>
        /// Kept apart from projectModel.Projects so the collection handler can still be removed
        /// from the old collection after the model has swapped in a new Projects instance.
        /// </summary>
        private ObservableCollection<Project> currentProjects;

        /// <summary>
        /// The registration lasts for the lifetime of the instance, because nothing in this class
        /// unregisters it.
        /// </summary>
        public NoodleProjectView()
        {
            // Register events required for Noodle javascript handling
            Messenger.Register<BrowserJavaScriptMessageReceivedMessage>(this, OnBrowserJavaScriptMessageReceived);
        }

        public NoodleProjectViewModel Data
        {
            get => projectModel;
            // Order matters here: unhook the old model, assign the new one, move the collection
            // handler, hook the new model, then push everything. Assigning the same reference
            // returns early, so nothing is sent twice. Assigning null detaches the handlers and
            // sends default or empty values.
            set
            {
                if (projectModel == value)
                {
                    return;
                }

                if (projectModel is INotifyPropertyChanged inpcChafngingOld)
                {
                    inpcChafngingOld.PropertyChanged -= OnDataPropertyChanged;
                }

                projectModel = value;

                RebindCurrentProjects();

                if (projectModel is INotifyPropertyChanged inpcChanged)
                {
                    inpcChanged.PropertyChanged += OnDataPropertyChanged;
                }

                RefreshView();
            }
        }

        /// <summary>
        /// Pushes every piece of state the page shows. Each setter reads the model on its own, and
        /// all of them send nothing while the page is not ready.
        /// </summary>
        public void RefreshView()
        {
            SetOrganization();
            SetProjects();
            SetBoards();
            SetStreaming();
            SetPublishing();
            SetPublishingSheets();
            SetAllowSelection();
            SetProgressBarValue();
            SetSheetsProgressBarValue();
            SetProgressBarText();
            SetSheetsProgressBarText();
            SetComments();
            SetShowSaveRecommendedStatus();
            SetShowNoProjectsMessage();
            SetEditGeometryAssetInProgress();
            SetEditSheetAssetInProgress();
            SetGeometryAssets();
            SetSheetSetAssets();
        }

        /// <summary>
        /// Moves the collection handler from the previous project list to the model's current one.
        /// </summary>
        private void RebindCurrentProjects()
        {
            if (currentProjects != null)
            {
                currentProjects.CollectionChanged -= OnCurrentProjectsCollectionChanged;
            }

            currentProjects = projectModel?.Projects;

            if (currentProjects != null)
            {
                currentProjects.CollectionChanged += OnCurrentProjectsCollectionChanged;
            }
        }

        /// <summary>
        /// The model's PropertyChanged names are matched against nameof of the model members, so
        /// each name picks the setter for that value. Names not listed here are ignored.
        /// </summary>
        private void OnDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(projectModel.Projects):
                    // The handler is rebound before anything is sent, so later adds and removes on
                    // the new list are tracked. Boards and both asset lists are resent as well,
                    // because their selection depends on whether the selected project is still in
                    // the list.
                    RebindCurrentProjects();

                    SetProjects();
                    SetBoards();
                    SetGeometryAssets();
                    SetSheetSetAssets();
                    break;
                // A change of boards also resends both asset lists.
                case nameof(projectModel.Boards):
                    SetBoards();
                    SetGeometryAssets();
                    SetSheetSetAssets();
                    break;
                // Only the selection is sent here; the project list and the assets are not resent.
                case nameof(projectModel.ProjectId):
                    SetProjectId();
                    break;
                case nameof(projectModel.BoardId):
                    SetBoardId();
                    break;
                case nameof(projectModel.Streaming):
                    SetStreaming();
                    break;
                case nameof(projectModel.Publishing):
                    SetPublishing();
                    break;
                case nameof(projectModel.PublishingSheets):
                    SetPublishingSheets();
                    break;
                case nameof(projectModel.AllowSelection):
                    SetAllowSelection();
                    break;
                case nameof(projectModel.ProgressBarValue):
                    SetProgressBarValue();
                    break;
                case nameof(projectModel.SheetsProgressBarValue):
                    SetSheetsProgressBarValue();
                    break;
                case nameof(projectModel.ProgressBarText):
                    SetProgressBarText();
                    break;
                case nameof(projectModel.SheetsProgressBarText):
                    SetSheetsProgressBarText();
                    break;
                case nameof(projectModel.Comments):
                    SetComments();
                    break;
                case nameof(projectModel.OrganizationId):
                    SetOrganization();
                    break;
                case nameof(projectModel.IsShowSaveRecommendedStatus):
                    SetShowSaveRecommendedStatus();
                    break;
                case nameof(projectModel.IsShowNoProjectsMessage):
                    SetShowNoProjectsMessage();
                    break;
                case nameof(projectModel.GeometryAssets):
                    SetGeometryAssets();
                    break;
                // The single selected asset has no separate script of its own. Its id travels as
                // the second argument of the list event, so the whole list is sent again.
                case nameof(projectModel.GeometryAsset):
                    SetGeometryAssets();
                    break;
                case nameof(projectModel.IsEditGeometryAssetInProgress):
                    SetEditGeometryAssetInProgress();
                    break;
                case nameof(projectModel.SheetSetAssets):
                    SetSheetSetAssets();
                    break;
                // For the same reason, the selected sheet set asset is sent again with its list.
                case nameof(projectModel.SheetSetAsset):
                    SetSheetSetAssets();
                    break;
                case nameof(projectModel.IsEditSheetAssetInProgress):
                    SetEditSheetAssetInProgress();
                    break;
            }
        }

        /// <summary>
        /// Adding or removing projects resends the project list and the board list, but not the
        /// asset lists.
        /// </summary>
        private void OnCurrentProjectsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetProjects();
            SetBoards();
        }

        /// <summary>
        /// Message fields are read through dynamic binding, so a member that the message object
        /// lacks fails only at run time. Event names not handled here are ignored.
        /// </summary>
        private void OnBrowserJavaScriptMessageReceived(BrowserJavaScriptMessageReceivedMessage browserJavaScriptMessage)
        {
            object messageObject = browserJavaScriptMessage.Message;

            if (messageObject == null)
            {
                return;
            }

            dynamic message = messageObject;
            string eventName = message.EventName;
            string name;
            long id;
            string idString;

            switch (eventName)
            {
                case "noodleAppReadyEvent":
                    isNoodleAppReady = true;
                    break;
                case "noodleProjectChangeEvent":
                    name = message.Data.ProjectName;
                    idString = message.Data.ProjectId;

                    // An id that is missing or does not parse clears both values. For example,
                    // "abc" leads to a name of "" and an id of 0 being passed to the command.
                    if (string.IsNullOrEmpty(idString) || !long.TryParse(idString, out id))
                    {
                        name = string.Empty;
                        id = 0;
                    }

                    var project = new ChangeProjectCommandParameter(name, id);

                    projectModel?.ChangeProjectCommand?.ExecuteIfCan(project);
                    break;
                case "noodleBoardChangeEvent":
                    name = message.Data.BoardName;
                    idString = message.Data.BoardId;
                    Guid boardGuidId;

                    // Works like the project case: a board id that is missing or invalid becomes
                    // Guid.Empty with an empty name.
                    if (string.IsNullOrEmpty(idString) || !Guid.TryParse(idString, out boardGuidId))
                    {
                        boardGuidId = Guid.Empty;
                        name = string.Empty;
                    }

                    var board = new ChangeProjectBoardCommandParameter(name, boardGuidId);

                    projectModel?.ChangeBoardCommand?.ExecuteIfCan(board);
                    break;
                case "noodleStreamingChangeEvent":
                    // The streaming and publishing flags are cast straight to bool from the page
                    // data.
                    projectModel?.ChangeStreamingCommand?.ExecuteIfCan((bool)message.Data.Streaming);
                    break;
                case "noodlePublishing3dChangeEvent":
                    projectModel?.ChangePublishingCommand?.ExecuteIfCan((bool)message.Data.Publishing3d);
                    break;
                case "noodlePublishingSheetsChangeEvent":
                    projectModel?.ChangePublishingSheetsCommand?.ExecuteIfCan((bool)message.Data.PublishingSheets);
                    break;
                case "noodleHelpRevit3dEvent":
                    projectModel?.OpenHelpRevit3dCommand?.ExecuteIfCan();
                    break;
                case "noodleHelpRevitSheetsEvent":
                    projectModel?.OpenHelpRevitSheetsCommand?.ExecuteIfCan();
                    break;
                case "noodleEdit3dViewClickedEvent":
                    projectModel?.EditRevit3dViewCommand?.ExecuteIfCan();
                    break;
                case "noodleEditSheetSetClickedEvent":
                    projectModel?.EditRevitSheetSetCommand?.ExecuteIfCan();
                    break;
                case "noodleFileDisconnectEvent":
                    projectModel?.DisconnectProjectCommand?.ExecuteIfCan();
                    break;
                case "noodleViewInAlmetiaEvent":
                    projectModel?.OpenInZalsavexCommand?.ExecuteIfCan();
                    break;
                case "noodleTabChangeEvent":
                    string tab = message.Data.Tab;

                    // Only the Comments tab starts comment placement, and the comparison ignores
                    // case, so "comments" also matches.
                    if (string.Equals(tab, "Comments", StringComparison.OrdinalIgnoreCase))
                    {
                        projectModel?.PlaceCommentCommand?.ExecuteIfCan();
                    }
                    break;
                case "noodleCommentClickedEvent":
                    HandleNoodleCommentClickedEvent(message);
                    break;

                // 3D asset events
                case "noodlePublishNew3DAssetEvent":
                    projectModel?.PublishNewGeometryAssetCommand?.ExecuteIfCan();
                    break;
                case "noodle3DAssetChangeEvent":
                    name = message.Data.AssetName;
                    idString = message.Data.AssetId;
                    Guid assetGuidId;

                    // Unlike the board case, this one checks the name for emptiness. Guid.TryParse
                    // also returns false for a null or empty id, so a valid change needs both a
                    // non-empty name and a parsable id.
                    if (string.IsNullOrEmpty(name) || !Guid.TryParse(idString, out assetGuidId))
                    {
                        name = string.Empty;
                        assetGuidId = Guid.Empty;
                    }

                    var asset = new ChangeAssetCommandParameter(name, assetGuidId);

                    projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(asset);
                    break;
                case "noodleNew3DAssetNameChangedEvent":
                    // The name typed for a new asset goes through the same change command, with
                    // Guid.Empty as its id.
                    SetNewGeometryAssetName(message.Data.Name);
                    break;

                // Sheet asset events
                case "noodlePublishNewSheetAssetEvent":
                    projectModel?.PublishNewSheetAssetCommand?.ExecuteIfCan();
                    break;
                case "noodleSheetAssetChangeEvent":
                    name = message.Data.AssetName;
                    idString = message.Data.AssetId;
                    Guid sheetSetGuidId;

                    if (string.IsNullOrEmpty(name) || !Guid.TryParse(idString, out sheetSetGuidId))
                    {
                        name = string.Empty;
                        sheetSetGuidId = Guid.Empty;
                    }

                    var sheetSetAsset = new ChangeAssetCommandParameter(name, sheetSetGuidId);

                    projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(sheetSetAsset);
                    break;
                case "noodleNewSheetAssetNameChangedEvent":
                    SetNewSheetAssetName(message.Data.Name);
                    break;

                // Cancel creating new asset event. Need to set the edit asset in progress to false
                case "noodleCancelAssetNameChangedEvent":
                    // The field is read as lowercase assetType. Values other than "3D" and "Sheet"
                    // do nothing, and the in-progress flag is cleared before the name is reset to
                    // empty.
                    string assetType = message.Data.assetType;

                    switch (assetType)
                    {
                        case "3D":
                            projectModel.IsEditGeometryAssetInProgress = false;
                            SetNewGeometryAssetName(string.Empty);
                            break;
                        case "Sheet":
                            projectModel.IsEditSheetAssetInProgress = false;
                            SetNewSheetAssetName(string.Empty);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Delivery is fire-and-forget through the Messenger. Before the page is ready the script
        /// is discarded, with nothing queued for later.
        /// </summary>
        private void ExecuteScriptAsync(string script)
        {
            if (!isNoodleAppReady)
            {
                return;
            }

            Messenger.Send(new BrowserExecuteJavaScriptMessage(script));
        }

        private void SetProjects()
        {
            // A missing model or an empty list sends an empty array, so the page clears its list.
            if (projectModel == null || projectModel.Projects.Count <= 0)
            {
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaProjectListEvent([])");
                return;
            }

            var selectedProjectId = projectModel.ProjectId;

            // A selection that is not in the list is dropped. For example, ProjectId 42 with no
            // project 42 becomes 0, and the list is then sent without a second argument.
            if (!IsSelectedProjectAvailable())
            {
                selectedProjectId = 0;
            }

            var projectsJson = AlmetiaJsonSerializer.Serialize(projectModel.Projects.Select(p => ProjectConverter.Convert(p)));

            if (selectedProjectId > 0)
            {
                // The id is sent as a quoted string, for example "42", not as a number.
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaProjectListEvent({projectsJson}, \"{selectedProjectId}\")");
            }
            else
            {
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaProjectListEvent({projectsJson})");
            }
        }

        private void SetBoards()
        {
            // Unlike the project list, an empty board list sends the call with no argument at all.
            if (projectModel == null || !projectModel.Boards.Any())
            {
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaBoardListEvent()");
                return;
            }

            var selectedBoardId = projectModel.BoardId;

            // The selection is kept only if some board's ObjectId equals BoardId; otherwise the
            // list is sent without a selected id.
            if (!projectModel.Boards.Any(b => b.ObjectId == selectedBoardId))
            {
                selectedBoardId = null;
            }

            var boardsJson = AlmetiaJsonSerializer.Serialize(projectModel.Boards.Select(b => AlmetiaObjectConverter.Convert(b)));

            if (selectedBoardId.HasValue)
            {
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaBoardListEvent({boardsJson}, \"{selectedBoardId}\")");
            }
            else
            {
                ExecuteScriptAsync($"Almetia.SendSetAlmetiaBoardListEvent({boardsJson})");
            }
        }

        private void SetProjectId()
        {
            // With no projects loaded, a change of selection sends nothing at all.
            if (projectModel == null || projectModel.Projects.Count <= 0)
            {
                return;
            }

            long projectId = 0;

            if (projectModel != null)
            {
                // A positive id is quoted; zero or less leaves the argument out.
                projectId = projectModel.ProjectId;
            }

            // Zero or less sends the event with no argument, for example
            // SendSetAlmetiaProjectEvent(), which the page receives as a cleared selection.
            ExecuteScriptAsync($"Almetia.SendSetAlmetiaProjectEvent({(projectId > 0 ? $"\"{projectId}\"" : string.Empty)})");
        }

        private void SetBoardId()
        {
            // With no boards, nothing is sent; a BoardId of Guid.Empty sends the call with no
            // argument.
            if (projectModel == null || !projectModel.Boards.Any())
            {
                return;
            }

            ExecuteScriptAsync($"Almetia.SendSetAlmetiaBoardEvent({(projectModel != null && projectModel.BoardId != Guid.Empty ? $"\"{projectModel.BoardId}\"" : string.Empty)})");
        }

        private void SetStreaming()
        {
            // bool.ToString gives "True" or "False", and lowercasing turns these into the
            // JavaScript literals true and false.
            ExecuteScriptAsync($"Almetia.SendStreamingChangeEvent({(projectModel?.Streaming ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetPublishing()
        {
            ExecuteScriptAsync($"Almetia.SendPublishing3dChangeEvent({(projectModel?.Publishing ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetPublishingSheets()
        {
            ExecuteScriptAsync($"Almetia.SendPublishingSheetsChangeEvent({(projectModel?.PublishingSheets ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetAllowSelection()
        {
            // Unlike the other flags, selection defaults to allowed when there is no model.
            ExecuteScriptAsync($"Almetia.SendAllowSelectionEvent({(projectModel?.AllowSelection ?? true).ToString().ToLowerInvariant()})");
        }

        private void SetProgressBarValue()
        {
            // Clamped to 0–100. For example, 130 becomes 100, -5 becomes 0, and a missing model
            // gives 0.
            var progressBarValue = Math.Min(100, Math.Max(0, projectModel?.ProgressBarValue ?? 0));

            ExecuteScriptAsync($"Almetia.SendSetProgressBarValueEvent({progressBarValue})");
        }

        private void SetSheetsProgressBarValue()
        {
            var progressBarValue = Math.Min(100, Math.Max(0, projectModel?.SheetsProgressBarValue ?? 0));

            ExecuteScriptAsync($"Almetia.SendSetSheetsProgressBarValueEvent({progressBarValue})");
        }

        private void SetProgressBarText()
        {
            ExecuteScriptAsync($"Almetia.SendSetProgressTextEvent({ projectModel?.ProgressBarText ?? string.Empty})");
        }

        private void SetSheetsProgressBarText()
        {
            ExecuteScriptAsync($"Almetia.SendSetSheetsProgressTextEvent({projectModel?.SheetsProgressBarText ?? string.Empty})");
        }

        private void SetComments()
        {
            // A missing model still sends an empty array, so the page clears its comments.
            var commentsJson = AlmetiaJsonSerializer.Serialize((projectModel?.Comments ?? Enumerable.Empty<AlmetiaComment>()).Select(c => AlmetiaObjectConverter.Convert(c)));

            ExecuteScriptAsync($"Almetia.SendSetAlmetiaCommentsEvent({commentsJson})");
        }

        private void SetOrganization()
        {
            // A present id is sent quoted; with no model or no id, the call has no argument.
            ExecuteScriptAsync($"Almetia.SendSetAlmetiaOrganizationEvent({(projectModel?.OrganizationId.HasValue ?? false ? $"\"{projectModel.OrganizationId}\"" : string.Empty) })");
        }

        private void HandleNoodleCommentClickedEvent(dynamic message)
        {
            try
            {
                // The dynamic payload is serialized back to JSON and deserialized as the typed
                // Comment model, which gives a strongly typed object from whatever shape the page
                // sent.
                var jsonComment = AlmetiaJsonSerializer.Deserialize<Comment>(AlmetiaJsonSerializer.Serialize(message.Data.Comment));

                // The cast yields null if the converted object is not a AlmetiaComment, and that
                // null is passed on to the command.
                var comment = AlmetiaObjectConverter.Convert(jsonComment) as AlmetiaComment;

                projectModel?.SelectCommentCommand?.ExecuteIfCan(comment);
            }
            catch (Exception)
            {
                // Any failure in parsing or converting still runs the command, but with no
                // argument.
                projectModel?.SelectCommentCommand?.ExecuteIfCan();
            }
        }

        private void SetShowSaveRecommendedStatus()
        {
            // The flag is read by property name through GetPropertyValue on Data rather than
            // through a direct property access.
            ExecuteScriptAsync($"Almetia.SendSetShowSaveRecommendedStatusEvent({Data.GetPropertyValue<bool>("IsShowSaveRecommendedStatus").ToString().ToLowerInvariant()})");
        }

        private void SetShowNoProjectsMessage()
        {
            ExecuteScriptAsync($"Almetia.SendSetShowNoProjectsMessageEvent({Data.GetPropertyValue<bool>("IsShowNoProjectsMessage").ToString().ToLowerInvariant()})");
        }

        private void SetGeometryAssets()
        {
            // Unlike most setters, a missing model sends nothing, so the page keeps whatever asset
            // list it had.
            if (projectModel == null)
            {
                return;
            }

            var assets = projectModel.GeometryAssets;
            var selectedAssetId = projectModel.GeometryAsset?.ObjectId;

            // If the selected project is not in the project list, an empty list with no selection
            // is sent in place of the assets.
            if (!IsSelectedProjectAvailable())
            {
                selectedAssetId = null;
                assets = new List<ThreeDModelDynamicAsset>();
            }

            var assetsJson = AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets));

            SetGeometryAssets(assetsJson, selectedAssetId);
        }

        private void SetGeometryAssets(string assetsJson, Guid? assetId)
        {
            // The second argument is always present. When there is no id, or the id is Guid.Empty,
            // the literal undefined is sent instead.
            ExecuteScriptAsync($"Almetia.SendSetAlmetia3DAssetListEvent({assetsJson}, {(assetId.HasValue && assetId != Guid.Empty ? $"\"{assetId}\"" : "undefined")})");
        }

        private void SetEditGeometryAssetInProgress()
        {
            // The name is placed inside a JavaScript string literal, so it is encoded first. The
            // name is sent before the in-progress flag.
            ExecuteScriptAsync($"Almetia.SendSetNew3DAssetNameEvent(\"{HttpUtility.JavaScriptStringEncode(projectModel?.GeometryAsset?.Name ?? string.Empty)}\")");
            ExecuteScriptAsync($"Almetia.SendNew3DAssetInProgressEvent({(projectModel?.IsEditGeometryAssetInProgress ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetNewGeometryAssetName(string new3DAssetName)
        {
            // Passes the typed name with Guid.Empty through the same command that selects existing
            // assets.
            var newAseet = new ChangeAssetCommandParameter(new3DAssetName, Guid.Empty);

            projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(newAseet);
        }

        private void SetSheetSetAssets()
        {
            if (projectModel == null)
            {
                return;
            }

            var assets = projectModel.SheetSetAssets;
            var selectedAssetId = projectModel.SheetSetAsset?.ObjectId;

            // Uses the same rule as the geometry list: without a selected project that is in the
            // list, nothing is listed and nothing is selected.
            if (!IsSelectedProjectAvailable())
            {
                selectedAssetId = null;
                assets = new List<ThreeDModelDynamicAsset>();
            }

            var assetsJson = AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets));

            SetSheetSetAssets(assetsJson, selectedAssetId);
        }

        private void SetSheetSetAssets(string assetsJson, Guid? assetId)
        {
            ExecuteScriptAsync($"Almetia.SendSetAlmetiaSheetAssetListEvent({assetsJson}, {(assetId.HasValue && assetId != Guid.Empty ? $"\"{assetId}\"" : "undefined")})");
        }

        private void SetEditSheetAssetInProgress()
        {
            // Works the same way as the geometry version: the encoded name of the selected sheet
            // set goes first, then the in-progress flag.
            ExecuteScriptAsync($"Almetia.SendSetNewSheetAssetNameEvent(\"{HttpUtility.JavaScriptStringEncode(projectModel?.SheetSetAsset?.Name ?? string.Empty)}\")");
            ExecuteScriptAsync($"Almetia.SendNewSheetAssetInProgressEvent({(projectModel?.IsEditSheetAssetInProgress ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetNewSheetAssetName(string newSheetAssetName)
        {
            var newAseet = new ChangeAssetCommandParameter(newSheetAssetName, Guid.Empty);

            projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(newAseet);
        }

        private static IEnumerable<IAlmetiaObject> GetOrderedAssets(IEnumerable<ThreeDModelDynamicAsset> assets)
        {
            // Assets with a null, empty or whitespace name are left out. The rest are converted
            // and sorted newest first by CreatedTimestamp. For example, assets created at times 5,
            // 9 and 1 are sent in the order 9, 5, 1.
            return assets
                .Where(a => !string.IsNullOrWhiteSpace(a.Name))
                .Select(a => AlmetiaObjectConverter.Convert(a))
                .OrderByDescending(a => a.CreatedTimestamp);
        }

        private bool IsSelectedProjectAvailable()
        {
            // Expects projectModel to be non-null, and every caller checks this first. The result
            // is true only when some project in the list has the current ProjectId.
            return projectModel.Projects.Any(p => p.ProjectId == projectModel.ProjectId);
        }
    }
}
