/*
 * Connects a NoodleProjectViewModel to a script-driven web page in both directions. Outbound, each
 * Set* method reads one slice of the model, turns it into JSON or a JS literal, and sends a call
 * in the page's Noodle namespace through the parent view's ExecuteScriptAsync. RefreshView pushes
 * every slice, while OnDataPropertyChanged and the project-collection handler push only the slices
 * a change touches. Inbound, HandleWebAppEvent maps named page events onto model commands, methods
 * or property writes, then passes each message to the nested access-blocked view. Assigning Data
 * moves both event subscriptions to the new model, rebinds the access-blocked child and resends
 * the whole state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core;
using Almetia.Core.Model.Assets;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Zalsavex.AccountManagement.Common;
using Zalsavex.Plugin.Core.Comments;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Revit.Api.Extensions;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Constants;
using Zalsavex.Plugin.UI.ViewModels;
using Microsoft.Extensions.Options;
using System.ComponentModel;

namespace Zalsavex.Plugin.UI.Views
{
    /// <summary>
    /// Keeps no copy of page state. Every value it sends is read from projectModel when the send
    /// happens, so any Set* method can be called again at any time to resend its slice.
    /// </summary>
    public class NoodleProjectView
    {
        /// <summary>
        /// Owns the script channel: every outbound call goes through its ExecuteScriptAsync. Its
        /// Data is also the fallback source for the access-blocked child.
        /// </summary>
        private readonly NoodleView parentView;
        /// <summary>
        /// Created in the constructor with this view's script sender, so it writes to the same
        /// page. After the switch in HandleWebAppEvent it receives each inbound message.
        /// </summary>
        private readonly AccessBlockedView accessBlockedView;
        /// <summary>
        /// Read through CurrentValue on each access, so IsZalsavex2 follows option changes made at
        /// run time instead of a value captured at construction.
        /// </summary>
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;

        /// <summary>
        /// Chooses the project id wire format, and whether a missing selection is sent as JS null
        /// or as the quoted string "0".
        /// </summary>
        public bool IsZalsavex2 => coreOptionsMonitor.CurrentValue.IsZalsavex2;

        /// <summary>
        /// The current model. It stays null until Data is first set. Most Set* methods turn a null
        /// model into an empty or false value instead of failing.
        /// </summary>
        private NoodleProjectViewModel projectModel;
        /// <summary>
        /// Setting a different model unsubscribes from the old one, moves the Projects collection
        /// handler, subscribes to the new one and pushes the full state, so the page gets no values
        /// from the earlier model.
        /// </summary>
        public NoodleProjectViewModel Data
        {
            get => projectModel;
            set
            {
                // When the same instance is assigned again, the subscriptions and the full
                // RefreshView are skipped, and only the access-blocked child is derived again.
                if (projectModel == value)
                {
                    // The wrapper may transition between states (loading -> no access, etc.) while
                    // our project model stays the same. Re-derive the child from the wrapper's
                    // access state so the view tracks reality.
                    BindAccessBlockedView();
                    return;
                }

                if (projectModel != null)
                {
                    // Detach from the outgoing model so its later changes stop reaching this view.
                    projectModel.PropertyChanged -= OnDataPropertyChanged;
                }

                projectModel = value;

                // Must come after the assignment above, because it reads projectModel.Projects to
                // decide which collection to watch.
                RebindCurrentProjects();

                if (projectModel != null)
                {
                    projectModel.PropertyChanged += OnDataPropertyChanged;
                }

                // Bound before RefreshView, whose first step refreshes the access-blocked child
                // using this binding.
                BindAccessBlockedView();
                // A full push, so the page shows the new model, or the cleared forms when value is
                // null.
                RefreshView();
            }
        }

        /// <summary>
        /// parentView must not be null: it carries every script call and supplies the
        /// access-blocked fallback model.
        /// </summary>
        public NoodleProjectView(NoodleView parentView, IOptionsMonitor<CorePluginOptions> coreOptionsMonitor)
        {
            this.parentView = parentView;
            // The child gets this view's ExecuteScriptAsync, so its scripts also go out through
            // parentView.
            accessBlockedView = new AccessBlockedView(ExecuteScriptAsync);
            this.coreOptionsMonitor = coreOptionsMonitor;
        }

        /// <summary>
        /// Pushes every slice in a fixed order. The access-blocked child goes first, then
        /// organization, blocked action and active panel, then the project list before boards and
        /// assets. With a null model several methods send a cleared form, but SetActivePanel,
        /// SetRevitEditModeBlockedAction, SetImportAssets and SetGeometryAssets send nothing.
        /// </summary>
        public void RefreshView()
        {
            accessBlockedView.RefreshView();

            SetOrganization();
            SetRevitEditModeBlockedAction();
            SetActivePanel();
            // SetProjects already sends the selected id as its second argument, so a full refresh
            // has no separate SetProjectId call.
            SetProjects();
            SetBoards();
            SetStreaming();
            SetPublishing();
            SetPublishingSheets();
            SetImportProject();
            SetImportAssets();
            SetImportAsset();
            SetImporting();
            SetAllowSelection();
            SetProgressBarValue();
            SetProgressBarText();
            // When Importing is false, a full refresh sends no import progress. The
            // property-change handler still sends it on each ImportProgressText or
            // ImportProgressValue change.
            if (projectModel?.Importing == true)
            {
                SetImportProgressText();
                SetImportProgressValue();
            }
            SetStreamResultStatus();
            SetComments();
            SetSelectedCommentId();
            SetCommentSources();
            SyncShowResolvedCommentsToggle();
            SetShowSaveRecommendedStatus();
            SetShowNoProjectsMessage();
            SetNewGeometryAssetInProgress();
            SetNewSheetAssetInProgress();
            SetGeometryAssets();
            SetSheetSetAssets();
            SetLiveStreamChecked();
            SetActiveSheetSetName();
            SetViews3d();
            SetActive3dView();
            SetSheetSets();
            SetActiveSheetSet();
        }

        /// <summary>
        /// Dispatches one inbound message by its event name. jsonObject is dynamic, so each case
        /// reads members such as Data.ProjectId through run-time binding and casts them to the
        /// expected type. Names the switch does not know fall through, and every message, handled
        /// or not, then goes to accessBlockedView.
        /// </summary>
        public void HandleWebAppEvent(string eventName, dynamic jsonObject)
        {
            switch (eventName)
            {
                case "noodleProjectChangeEvent":
                {
                    // The page sends the id in the same wire form that SetProjects produced, so
                    // FindProject matches on that string. The name is used only when a detached
                    // project has to be built.
                    var selectedProjectKey = (string)jsonObject.Data.ProjectId;
                    var selectedProjectName = (string)jsonObject.Data.ProjectName;
                    var project = FindProject(selectedProjectKey, selectedProjectName);

                    // A key that matches nothing and cannot be parsed drops the event instead of
                    // calling the command with null.
                    if (project == null)
                    {
                        break;
                    }

                    // The null-conditional chain makes this do nothing when there is no model or
                    // no command.
                    projectModel?.ChangeProjectCommand?.ExecuteIfCan(new ChangeProjectCommandParameter(project));
                    break;
                }
                case "noodleImportProjectChangeEvent":
                {
                    var selectedProjectKey = (string)jsonObject.Data.ProjectId;
                    var selectedProjectName = (string)jsonObject.Data.ProjectName;
                    var project = FindProject(selectedProjectKey, selectedProjectName);

                    if (project == null)
                    {
                        break;
                    }

                    // Unlike the main project change, import selection calls a model method
                    // directly instead of a command.
                    projectModel?.SelectImportProject(project);
                    break;
                }
                case "noodleImport3DAssetChangeEvent":
                {
                    // HandleChangeAssetMessage accepts missing AssetName or AssetId keys and gives
                    // an empty name or Guid.Empty for them.
                    ChangeAssetCommandParameter assetParameter = HandleChangeAssetMessage(jsonObject.Data);
                    projectModel?.SelectImportAsset(assetParameter.Id, assetParameter.Name);
                    break;
                }
                case "noodleImportingChangeEvent":
                {
                    projectModel?.SetImporting((bool)jsonObject.Data.Importing);
                    break;
                }
                case "noodleStreamingChangeEvent":
                {
                    projectModel?.ChangeStreamingCommand?.ExecuteIfCan((bool)jsonObject.Data.Streaming);
                    break;
                }
                case "noodlePublishing3dChangeEvent":
                {
                    projectModel?.ChangePublishingCommand?.ExecuteIfCan((bool)jsonObject.Data.Publishing3d);
                    break;
                }
                case "noodlePublishingSheetsChangeEvent":
                {
                    projectModel?.ChangePublishingSheetsCommand?.ExecuteIfCan((bool)jsonObject.Data.PublishingSheets);
                    break;
                }
                case "noodleHelpRevit3dEvent":
                {
                    projectModel?.OpenHelpRevit3dCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleHelpRevitSheetsEvent":
                {
                    projectModel?.OpenHelpRevitSheetsCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleLegacySheetSetLearnMoreClickedEvent":
                {
                    projectModel?.ShowLegacySheetSetLearnMoreCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleEdit3dViewClickedEvent":
                {
                    projectModel?.EditRevit3dViewCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleEditSheetSetClickedEvent":
                {
                    projectModel?.EditRevitSheetSetCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleFileDisconnectEvent":
                {
                    projectModel?.DisconnectProjectCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleViewInAlmetiaEvent":
                {
                    // A message that names a project and a non-empty asset id opens that specific
                    // model. Any other shape falls back to the generic open command below.
                    if (TryOpenRequestedModel(jsonObject))
                    {
                        break;
                    }

                    projectModel?.OpenInZalsavexCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleAddCommentEvent":
                {
                    projectModel?.PlaceCommentCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleCommentClickedEvent":
                {
                    HandleNoodleCommentClickedEvent(jsonObject);
                    break;
                }
                case "noodleCommentResolveEvent":
                {
                    // A missing or unparsable comment id drops the event.
                    if (!Guid.TryParse((string)jsonObject.Data.CommentId, out var commentId))
                    {
                        break;
                    }

                    // Status arrives as a number and is cast to DomainCommentStatus. The command
                    // receives it together with the id as one tuple argument.
                    var status = (DomainCommentStatus)(int)jsonObject.Data.Status;

                    projectModel?.SetCommentStatusCommand?.ExecuteIfCan((commentId, status));
                    break;
                }
                case "noodleCommentDeleteEvent":
                {
                    if (!Guid.TryParse((string)jsonObject.Data.CommentId, out var commentId))
                    {
                        break;
                    }

                    projectModel?.DeleteCommentCommand?.ExecuteIfCan(commentId);
                    break;
                }
                case "noodlePublishNew3DAssetEvent":
                {
                    // Both publish-new events pass false as the command argument.
                    projectModel?.PublishNewGeometryAssetCommand?.ExecuteIfCan(false);
                    break;
                }
                case "noodle3DAssetChangeEvent":
                {
                    ChangeAssetCommandParameter assetParameter = HandleChangeAssetMessage(jsonObject.Data);
                    projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(assetParameter);
                    break;
                }
                case "noodleNew3DAssetNameChangedEvent":
                {
                    // A typed name goes through the change-asset command with Guid.Empty as the
                    // id; see SetNewGeometryAssetName.
                    SetNewGeometryAssetName((string)jsonObject.Data.Name);
                    break;
                }
                case "noodlePublishNewSheetAssetEvent":
                {
                    projectModel?.PublishNewSheetAssetCommand?.ExecuteIfCan(false);
                    break;
                }
                case "noodleSheetAssetChangeEvent":
                {
                    ChangeAssetCommandParameter assetParameter = HandleChangeAssetMessage(jsonObject.Data);
                    projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(assetParameter);
                    break;
                }
                case "noodleNewSheetAssetNameChangedEvent":
                {
                    SetNewSheetAssetName((string)jsonObject.Data.Name);
                    break;
                }
                case "noodleCancelAssetNameChangedEvent":
                {
                    // The 'as string' conversion passes null when assetType is not a string,
                    // instead of failing a cast.
                    projectModel?.CancelNewAssetDraftCommand?.ExecuteIfCan(jsonObject.Data.assetType as string);
                    break;
                }
                case "noodleEdit3DAssetNameEvent":
                {
                    projectModel?.Edit3dAssetNameCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleEditSheetSetAssetNameEvent":
                {
                    projectModel?.EditSheetSetAssetNameCommand?.ExecuteIfCan();
                    break;
                }
                case "noodleLiveStreamChangeEvent":
                {
                    // A plain property write instead of a command. If the model raises
                    // PropertyChanged for it, OnDataPropertyChanged sends the value back through
                    // SetLiveStreamChecked.
                    if (projectModel != null)
                    {
                        projectModel.IsLiveStreamChecked = (bool)jsonObject.Data.LiveStream;
                    }
                    break;
                }
                case "noodleToggleShowResolvedCommentsEvent":
                {
                    if (projectModel != null)
                    {
                        // If the model raises PropertyChanged for this, the ShowResolvedComments
                        // case resends the filtered comments, the sources and the toggle.
                        projectModel.ShowResolvedComments = (bool)jsonObject.Data.ShowResolvedComments;
                    }
                    break;
                }
                case "noodleChangeActiveRevit3dViewEvent":
                {
                    projectModel?.ChangeActive3dView?.ExecuteIfCan((string)jsonObject.Data.ViewId);
                    break;
                }
                case "noodleChangeActiveRevitSheetSetEvent":
                {
                    projectModel?.ChangeActiveSheetSet?.ExecuteIfCan((string)jsonObject.Data.SheetSetId);
                    break;
                }
                case "noodleTabChangeEvent":
                {
                    // The 'as string' conversion lets a non-string Tab reach the command as null.
                    projectModel?.PanelChangedCommand?.ExecuteIfCan(jsonObject.Data.Tab as string);
                    break;
                }
            }

            // Runs after the switch for every message, whether handled above or not.
            accessBlockedView.HandleWebMessage(jsonObject);
        }

        /// <summary>
        /// Moves the collection handler from the previous project list to the model's current one.
        /// </summary>
        private void RebindCurrentProjects()
        {
            // Unsubscribing first keeps at most one hooked collection. When the model swaps in a
            // new Projects instance, changes to the old collection stop reaching this view.
            if (currentProjects != null)
            {
                currentProjects.CollectionChanged -= OnCurrentProjectsCollectionChanged;
            }

            // Null when there is no model, which leaves nothing subscribed.
            currentProjects = projectModel?.Projects;

            if (currentProjects != null)
            {
                currentProjects.CollectionChanged += OnCurrentProjectsCollectionChanged;
            }
        }

        /// <summary>
        /// Maps each changed property to the Set* calls that depend on it. Unlisted names are
        /// ignored. A null or empty PropertyName, which INotifyPropertyChanged uses to mean that
        /// all properties changed, triggers nothing here.
        /// </summary>
        private void OnDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(NoodleProjectViewModel.Projects):
                {
                    // A replaced Projects collection needs the handler moved before the list is
                    // resent. Boards and both asset lists follow, because the asset methods blank
                    // their lists when the selected project is not in Projects.
                    RebindCurrentProjects();

                    SetProjects();
                    SetBoards();
                    SetGeometryAssets();
                    SetSheetSetAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.Boards):
                {
                    SetBoards();
                    SetGeometryAssets();
                    SetSheetSetAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.Project):
                {
                    // Only the selected id is resent, not the list.
                    SetProjectId();
                    break;
                }
                case nameof(NoodleProjectViewModel.Streaming):
                {
                    SetStreaming();
                    break;
                }
                case nameof(NoodleProjectViewModel.Publishing):
                {
                    SetPublishing();
                    break;
                }
                case nameof(NoodleProjectViewModel.PublishingSheets):
                {
                    SetPublishingSheets();
                    break;
                }
                case nameof(NoodleProjectViewModel.AllowSelection):
                {
                    SetAllowSelection();
                    break;
                }
                case nameof(NoodleProjectViewModel.ProgressBarValue):
                {
                    SetProgressBarValue();
                    break;
                }
                case nameof(NoodleProjectViewModel.ProgressBarText):
                {
                    SetProgressBarText();
                    break;
                }
                case nameof(NoodleProjectViewModel.ImportProject):
                {
                    SetImportProject();
                    break;
                }
                case nameof(NoodleProjectViewModel.ImportAssets):
                {
                    SetImportAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.ImportAsset):
                {
                    SetImportAsset();
                    break;
                }
                case nameof(NoodleProjectViewModel.Importing):
                {
                    // SetAllowSelection also depends on Importing, so both are resent.
                    SetImporting();
                    SetAllowSelection();
                    break;
                }
                case nameof(NoodleProjectViewModel.ImportProgressText):
                {
                    SetImportProgressText();
                    break;
                }
                case nameof(NoodleProjectViewModel.ImportProgressValue):
                {
                    SetImportProgressValue();
                    break;
                }
                case nameof(NoodleProjectViewModel.StreamResultStatus):
                {
                    SetStreamResultStatus();
                    break;
                }
                case nameof(NoodleProjectViewModel.Comments):
                {
                    SetComments();
                    break;
                }
                case nameof(NoodleProjectViewModel.CommentSources):
                {
                    SetCommentSources();
                    break;
                }
                case nameof(NoodleProjectViewModel.OrganizationId):
                {
                    SetOrganization();
                    break;
                }
                case nameof(NoodleProjectViewModel.IsShowSaveRecommendedStatus):
                {
                    SetShowSaveRecommendedStatus();
                    break;
                }
                case nameof(NoodleProjectViewModel.IsShowNoProjectsMessage):
                {
                    SetShowNoProjectsMessage();
                    break;
                }
                case nameof(NoodleProjectViewModel.GeometryAssets):
                {
                    SetGeometryAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.GeometryAsset):
                {
                    // The active id is sent together with the list, so a changed selection resends
                    // the whole 3D asset list.
                    SetGeometryAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.IsNewGeometryAssetInProgress):
                {
                    SetNewGeometryAssetInProgress();
                    break;
                }
                case nameof(NoodleProjectViewModel.SheetSetAssets):
                {
                    SetSheetSetAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.SheetSetAsset):
                {
                    // As with the 3D case, the active sheet asset id travels with its list.
                    SetSheetSetAssets();
                    break;
                }
                case nameof(NoodleProjectViewModel.IsNewSheetAssetInProgress):
                {
                    SetNewSheetAssetInProgress();
                    break;
                }
                case nameof(NoodleProjectViewModel.IsLiveStreamChecked):
                {
                    SetLiveStreamChecked();
                    break;
                }
                case nameof(NoodleProjectViewModel.ActiveSheetSetName):
                {
                    SetActiveSheetSetName();
                    break;
                }
                case nameof(NoodleProjectViewModel.Mentions):
                {
                    // The only place that sends mentionable users.
                    SetMentionableUsers();
                    break;
                }
                case nameof(NoodleProjectViewModel.ShowResolvedComments):
                {
                    // Toggling the filter resends the filtered comment list, the comment sources
                    // and the toggle state.
                    SetComments();
                    SetCommentSources();
                    SyncShowResolvedCommentsToggle();
                    break;
                }
                case nameof(NoodleProjectViewModel.SelectedCommentId):
                {
                    SetSelectedCommentId();
                    break;
                }
                case nameof(NoodleProjectViewModel.Views3d):
                {
                    SetViews3d();
                    break;
                }
                case nameof(NoodleProjectViewModel.Active3dView):
                {
                    SetActive3dView();
                    break;
                }
                case nameof(NoodleProjectViewModel.SheetSets):
                {
                    SetSheetSets();
                    break;
                }
                case nameof(NoodleProjectViewModel.ActiveSheetSet):
                {
                    SetActiveSheetSet();
                    break;
                }
                case nameof(NoodleProjectViewModel.RevitEditModeBlockedAction):
                {
                    SetRevitEditModeBlockedAction();
                    break;
                }
                case nameof(NoodleProjectViewModel.ActivePanel):
                {
                    SetActivePanel();
                    break;
                }
            }
        }

        /// <summary>
        /// The collection whose CollectionChanged is currently hooked. It is stored so the handler
        /// can be removed from that exact instance, even after the model's Projects points to a
        /// different collection.
        /// </summary>
        private ObservableCollection<DomainProject> currentProjects;

        /// <summary>
        /// Item adds, removes or resets resend the project list (with its selected id) and the
        /// boards. The asset lists are not resent from here.
        /// </summary>
        private void OnCurrentProjectsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetProjects();
            SetBoards();
        }

        /// <summary>
        /// The single exit for outbound scripts. Any result of the parent call is discarded.
        /// </summary>
        private void ExecuteScriptAsync(string script)
        {
            parentView.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// JSON-encodes a string so it can be placed in a script as a quoted JS string literal. For
        /// example, Tower A becomes "Tower A", and quotes and HTML-sensitive characters are escaped
        /// by the default encoder. Null is sent as an empty string literal.
        /// </summary>
        private static string ToJsString(string value)
        {
            return System.Text.Json.JsonSerializer.Serialize(value ?? string.Empty);
        }

        /// <summary>
        /// Sends the project list and the selected project id in one call. With no model or an
        /// empty list, only an empty array goes out. Otherwise the selected id is the wire id of
        /// Project when Projects contains it, and the placeholder "0" when it does not.
        /// </summary>
        private void SetProjects()
        {
            if (projectModel == null || projectModel.Projects.Count <= 0)
            {
                // In Zalsavex2 mode the list call takes a second argument for the selected project,
                // so an empty list still sends an explicit null for it.
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectListEvent([]{(IsZalsavex2 ? ", null" : string.Empty)})");
                return;
            }

            var projectListJson = DomainToJsonConverter.SerializePluginProjects(projectModel.Projects, IsZalsavex2);
            var selectedProjectId = "0";

            if (IsSelectedProjectAvailable() && projectModel.Project != null)
            {
                // GetWireProjectId picks the id form for the current mode. FindProject compares
                // against the same string when the page sends it back.
                selectedProjectId = DomainToJsonConverter.GetWireProjectId(projectModel.Project, IsZalsavex2);
            }

            // In Zalsavex2 mode the "0" placeholder goes out as JS null. Otherwise the id is always
            // sent as a quoted string, so "0" stays "\"0\"".
            var selectedProjectIdJsValue = IsZalsavex2 && selectedProjectId == "0" ? "null" : $"\"{selectedProjectId}\"";
            // For example, with nothing selected a model outside IsZalsavex2 mode sends (list,
            // "0"), while one in IsZalsavex2 mode sends (list, null).
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectListEvent({projectListJson}, {selectedProjectIdJsValue})");
        }

        /// <summary>
        /// Sends only the selected id, on a Project change. Unlike SetProjects, it sends nothing
        /// when the list is empty. It uses the same id form and the same "0" placeholder rule.
        /// </summary>
        private void SetProjectId()
        {
            if (projectModel == null || projectModel.Projects.Count <= 0)
            {
                return;
            }

            var projectId = "0";

            if (projectModel.Project != null && IsSelectedProjectAvailable())
            {
                projectId = DomainToJsonConverter.GetWireProjectId(projectModel.Project, IsZalsavex2);
            }

            var projectIdJsValue = IsZalsavex2 && projectId == "0" ? "null" : $"\"{projectId}\"";
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectEvent({projectIdJsValue})");
        }

        /// <summary>
        /// With no model or no boards, the event is sent with no argument. Otherwise each board is
        /// converted to the core Board model, null results are dropped, and each board is converted
        /// again to the JSON object model for serialisation. Boards must not be null while a model
        /// is set.
        /// </summary>
        private void SetBoards()
        {

            if (projectModel == null || !projectModel.Boards.Any())
            {
                ExecuteScriptAsync("Zalsavex.Noodle.SendSetAlmetiaBoardListEvent()");
                return;
            }

            var boardListJson = AlmetiaJsonSerializer.Serialize(
                projectModel.Boards
                    .Select(b => BoardConverter.ToAlmetia(b))
                    .Where(b => b != null)
                    .Cast<Almetia.Core.Model.Board>()
                    .Select(b => AlmetiaObjectConverter.Convert(b)));
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaBoardListEvent({boardListJson})");
        }

        /// <summary>
        /// Sends each boolean as a lower-case JS literal, true or false; a null model counts as
        /// false. The publishing and importing senders below follow the same pattern.
        /// </summary>
        private void SetStreaming()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendStreamingChangeEvent({(projectModel?.Streaming == true).ToString().ToLowerInvariant()})");
        }

        private void SetPublishing()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendPublishing3dChangeEvent({(projectModel?.Publishing == true).ToString().ToLowerInvariant()})");
        }

        private void SetPublishingSheets()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendPublishingSheetsChangeEvent({(projectModel?.PublishingSheets == true).ToString().ToLowerInvariant()})");
        }

        private void SetImportProject()
        {
            // ImportProject holds a disconnection sentinel (empty name) when the
            // user is disconnected; tell the UI there's no import selection
            // in that case, otherwise the import dropdown keeps referencing a
            // bogus project that isn't in the project list.
            if (projectModel?.ImportProject == null || projectModel.ImportProject.IsDisconnected())
            {
                ExecuteScriptAsync("Zalsavex.Noodle.SendSetImportAlmetiaProjectEvent()");
                return;
            }

            // Same id form as SetProjects, and the same rule that sends "0" as null in IsZalsavex2
            // mode.
            var projectId = DomainToJsonConverter.GetWireProjectId(projectModel.ImportProject, IsZalsavex2);
            var projectIdJsValue = IsZalsavex2 && projectId == "0" ? "null" : $"\"{projectId}\"";
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportAlmetiaProjectEvent({projectIdJsValue})");
        }

        /// <summary>
        /// Sends the import asset list with its active id. Nothing is sent without a model.
        /// </summary>
        private void SetImportAssets()
        {
            if (projectModel == null)
            {
                return;
            }

            // ImportAssets/ImportAsset hold stale values when the user is
            // disconnected, so drop the list and report no active asset —
            // otherwise the import asset dropdown keeps referencing a bogus
            // asset that isn't in the project's list.
            var assets = projectModel.ImportAssets;
            // ImportAsset is read without a null check, so a model must always hold an ImportAsset
            // instance.
            Guid? importAssetId = projectModel.ImportAsset.ObjectId;
            if (projectModel.ImportProject == null || projectModel.ImportProject.IsDisconnected())
            {
                importAssetId = null;
                assets = new List<DomainThreeDModelDynamicAsset>();
            }

            // Assets with blank names are dropped and the rest are ordered newest first; see
            // GetOrderedAssets.
            var assetsJson = AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets));
            // Both null and Guid.Empty become JS undefined. Unlike SetGeometryAssets, this id is
            // not checked against the list being sent.
            var activeAssetId = importAssetId is { } id && id != Guid.Empty ? $"\"{id}\"" : "undefined";
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportAlmetia3DAssetListEvent({assetsJson}, {activeAssetId})");
        }

        /// <summary>
        /// An empty or missing import asset id sends the event with no argument. Otherwise the id
        /// goes out as a quoted string.
        /// </summary>
        private void SetImportAsset()
        {
            var importAssetId = projectModel?.ImportAsset.ObjectId ?? Guid.Empty;

            if (importAssetId == Guid.Empty)
            {
                ExecuteScriptAsync("Zalsavex.Noodle.SendSetImportAlmetia3DAssetEvent()");
                return;
            }

            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportAlmetia3DAssetEvent(\"{importAssetId}\")");
        }

        private void SetImporting()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendImportingChangeEvent({(projectModel?.Importing == true).ToString().ToLowerInvariant()})");
        }

        private void SetImportProgressText()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportProgressTextEvent({projectModel?.ImportProgressText ?? string.Empty})");
        }

        /// <summary>
        /// Caps values above 100, so 150 is sent as 100 and 40 as 40. A value at or below 0 skips
        /// the clamp.
        /// </summary>
        private void SetImportProgressValue()
        {
            var importProgressValue = projectModel?.ImportProgressValue ?? 0;

            if (importProgressValue > 0)
            {
                importProgressValue = Math.Min(100, Math.Max(0, importProgressValue));
            }

            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportProgressBarValueEvent({importProgressValue})");
        }

        /// <summary>
        /// Turns an id string from the page into a project. It first looks up the wire id in
        /// Projects, then builds a detached project from the key. It returns null when there is no
        /// model, no list, or an empty key.
        /// </summary>
        private DomainProject FindProject(string selectedProjectKey, string selectedProjectName)
        {
            if (projectModel?.Projects == null || string.IsNullOrEmpty(selectedProjectKey))
            {
                return null;
            }

            // Uses the same mode as the outbound list, so ids match exactly on the way back. If
            // two projects share a wire id, the first one wins.
            var match = projectModel.Projects.FirstOrDefault(p =>
                DomainToJsonConverter.GetWireProjectId(p, IsZalsavex2) == selectedProjectKey);
            if (match != null)
            {
                return match;
            }

            // When no listed project matches, a detached DomainProject is built from the key
            // alone. In Zalsavex2 mode that only happens for a GUID key; otherwise the key must be a
            // positive long, as in "42". Any other key yields null, and the event is ignored.
            if (IsZalsavex2 && Guid.TryParse(selectedProjectKey, out var projectGuid))
            {
                return new DomainProject
                {
                    ProjectGuid = projectGuid,
                    ProjectName = selectedProjectName ?? string.Empty
                };
            }

            if (long.TryParse(selectedProjectKey, out var projectId) && projectId > 0)
            {
                // This is reached in both modes, so in IsZalsavex2 mode a non-GUID numeric key
                // such as "42" still yields a project with only ProjectId set.
                return new DomainProject
                {
                    ProjectId = projectId,
                    ProjectName = selectedProjectName ?? string.Empty
                };
            }

            return null;
        }

        /// <summary>
        /// Opens a specific asset when the message names one. Unlike the dynamic reads in
        /// HandleWebAppEvent, it treats the message and its Data as IDictionary&lt;string,
        /// object&gt;, so any other shape returns false. Each failed step returns false and lets
        /// the caller use the generic command: no model, no Data, no usable AssetId, no ProjectId
        /// key, or a project FindProject cannot resolve.
        /// </summary>
        private bool TryOpenRequestedModel(object jsonObject)
        {
            if (projectModel == null ||
                jsonObject is not IDictionary<string, object> message ||
                !message.TryGetValue("Data", out var dataObject) ||
                dataObject is not IDictionary<string, object> data)
            {
                return false;
            }

            if (!data.TryGetValue("AssetId", out var assetIdObject) ||
                !Guid.TryParse(assetIdObject?.ToString(), out var assetId) ||
                assetId == Guid.Empty)
            {
                return false;
            }

            if (!data.TryGetValue("ProjectId", out var projectIdObject))
            {
                return false;
            }

            // The name is passed as null, so a detached project built here gets an empty name.
            var selectedProject = FindProject(projectIdObject?.ToString(), null);
            if (selectedProject == null)
            {
                return false;
            }

            projectModel.OpenModelInZalsavex(selectedProject, assetId);
            return true;
        }

        /// <summary>
        /// Selection is allowed only when the model allows it and no import is running. With no
        /// model the result is true. For example, AllowSelection true with Importing true sends
        /// false.
        /// </summary>
        private void SetAllowSelection()
        {
            var allowSelection = (projectModel?.AllowSelection ?? true) && projectModel?.Importing != true;
            ExecuteScriptAsync($"Zalsavex.Noodle.SendAllowSelectionEvent({allowSelection.ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Uses the same clamp as SetImportProgressValue: values above 100 become 100.
        /// </summary>
        private void SetProgressBarValue()
        {
            var progressBarValue = projectModel?.ProgressBarValue ?? 0;

            if (progressBarValue > 0)
            {
                progressBarValue = Math.Min(100, Math.Max(0, progressBarValue));
            }

            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetProgressBarValueEvent({progressBarValue})");
        }

        private void SetProgressBarText()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetProgressTextEvent({projectModel?.ProgressBarText ?? string.Empty})");
        }

        /// <summary>
        /// The status is sent as a quoted string. A null model gives "0".
        /// </summary>
        private void SetStreamResultStatus()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetStreamResultStatusEvent(\"{projectModel?.StreamResultStatus ?? 0}\")");
        }

        /// <summary>
        /// Sends the comment list. Resolved threads are removed only when ShowResolvedComments is
        /// explicitly false. A null model sends an empty list.
        /// </summary>
        private void SetComments()
        {
            IEnumerable<DomainComment> comments = projectModel?.Comments ?? Enumerable.Empty<DomainComment>();
            if (projectModel?.ShowResolvedComments == false)
            {
                comments = WithoutResolvedThreads(comments);
            }

            // ToList makes the domain-to-Almetia conversion run once, before each result is converted
            // again for serialisation.
            var commentsJson = AlmetiaJsonSerializer.Serialize(comments
                .Select(c => CommentConverter.ToAlmetia(c))
                .Where(c => c != null)
                .Cast<AlmetiaComment>()
                .ToList()
                .Select(c => AlmetiaObjectConverter.Convert(c)));
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaCommentsEvent({commentsJson})");
        }

        /// <summary>
        /// Sends the comment-source map keyed by comment id. A null model or null map is serialised
        /// as an empty dictionary.
        /// </summary>
        private void SetCommentSources()
        {
            var commentSourcesJson = AlmetiaJsonSerializer.Serialize(projectModel?.CommentSources
                ?? new Dictionary<Guid, CommentSources>());
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetCommentSourcesEvent({commentSourcesJson})");
        }

        /// <summary>
        /// A null or empty selected id sends the event with no argument, so the page gets no
        /// selected comment.
        /// </summary>
        private void SetSelectedCommentId()
        {
            var selectedCommentId = projectModel?.SelectedCommentId;
            if (selectedCommentId.HasValue && selectedCommentId.Value != Guid.Empty)
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSelectedCommentIdEvent(\"{selectedCommentId}\")");
                return;
            }

            ExecuteScriptAsync("Zalsavex.Noodle.SendSetSelectedCommentIdEvent()");
        }

        /// <summary>
        /// Only an explicit false sends false. True or a missing model sends true, which matches
        /// SetComments, since it filters only on explicit false.
        /// </summary>
        private void SyncShowResolvedCommentsToggle()
        {
            if (projectModel?.ShowResolvedComments == false)
            {
                ExecuteScriptAsync("Zalsavex.Noodle.SendSetToggleShowResolvedCommentsEvent(false)");
                return;
            }

            ExecuteScriptAsync("Zalsavex.Noodle.SendSetToggleShowResolvedCommentsEvent(true)");
        }

        /// <summary>
        /// With a null organization id the call goes out with no argument. Otherwise the id is sent
        /// in double quotes.
        /// </summary>
        private void SetOrganization()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaOrganizationEvent({(projectModel?.OrganizationId != null ? $"\"{projectModel.OrganizationId}\"" : string.Empty)})");
        }

        /// <summary>
        /// Turns the dynamic payload into a typed comment by serialising and deserialising it, then
        /// converts that to the transport model and to the domain model. If the converter returns
        /// something other than an AlmetiaComment, null is passed. Any exception runs the select
        /// command with no argument instead.
        /// </summary>
        private void HandleNoodleCommentClickedEvent(dynamic message)
        {
            try
            {
                var almetiaComment = AlmetiaJsonSerializer.Deserialize<Almetia.Core.Serialization.Json.Model.Comment>(AlmetiaJsonSerializer.Serialize(message.Data.Comment));
                var communicationComment = AlmetiaObjectConverter.Convert(almetiaComment) as AlmetiaComment;
                var domainComment = communicationComment != null ? CommentConverter.ToDomain(communicationComment) : null;
                projectModel?.SelectCommentCommand?.ExecuteIfCan(domainComment);
            }
            catch (Exception)
            {
                projectModel?.SelectCommentCommand?.ExecuteIfCan();
            }
        }

        /// <summary>
        /// Reads the flag by property name through GetPropertyValue on Data, which returns the same
        /// model as projectModel.
        /// </summary>
        private void SetShowSaveRecommendedStatus()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowSaveRecommendedStatusEvent({this.Data.GetPropertyValue<bool>("IsShowSaveRecommendedStatus").ToString().ToLowerInvariant()})");
        }

        private void SetShowNoProjectsMessage()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowNoProjectsMessageEvent({this.Data.GetPropertyValue<bool>("IsShowNoProjectsMessage").ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Called from SetSheetSetAssets, so the legacy notice is refreshed each time the sheet
        /// asset list is pushed.
        /// </summary>
        private void SetShowLegacySheetSetInfo()
        {
            // Real selected legacy sheet set state. Null Data falls through to false.
            var isSelectedSheetSetLegacy = projectModel?.IsSelectedSheetSetLegacy() ?? false;
            SetShowLegacySheetSetInfo(isSelectedSheetSetLegacy);
        }

        private void SetShowLegacySheetSetInfo(bool show)
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowLegacySheetSetInfoEvent({show.ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Sends the 3D asset list and its active id. While a new asset is being drafted, it also
        /// resends the draft name. Nothing is sent without a model.
        /// </summary>
        private void SetGeometryAssets()
        {
            if (projectModel == null)
            {
                return;
            }

            var assets = projectModel.GeometryAssets;
            var selectedId = projectModel.GeometryAsset?.ObjectId;

            // Drop the assets (and the active id) when disconnected/no account, so
            // the dropdowns clear locally on disconnect.
            if (!IsSelectedProjectAvailable())
            {
                selectedId = null;
                assets = new List<DomainThreeDModelDynamicAsset>();
            }

            // GetActiveAssetId drops the selected id when that asset is not in the list being
            // sent.
            SetGeometryAssets(AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets)), GetActiveAssetId(assets, selectedId));

            if (projectModel.IsNewGeometryAssetInProgress)
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetNew3DAssetNameEvent({ToJsString(projectModel.GeometryAsset?.Name)})");
            }
        }

        /// <summary>
        /// Null and Guid.Empty both send undefined as the active id.
        /// </summary>
        private void SetGeometryAssets(string assetsJson, Guid? assetId)
        {
            var activeAssetId = assetId.HasValue && assetId.Value != Guid.Empty ? $"\"{assetId}\"" : "undefined";
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetia3DAssetListEvent({assetsJson}, {activeAssetId})");
        }

        /// <summary>
        /// Sends the draft name first, then the in-progress flag. Without a model the name is an
        /// empty string and the flag is false.
        /// </summary>
        private void SetNewGeometryAssetInProgress()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetNew3DAssetNameEvent({ToJsString(projectModel?.GeometryAsset?.Name)})");
            ExecuteScriptAsync($"Zalsavex.Noodle.SendNew3DAssetInProgressEvent({(projectModel?.IsNewGeometryAssetInProgress == true).ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Sends the typed name to the same change-asset command that a selection uses, with
        /// Guid.Empty in place of an asset id.
        /// </summary>
        private void SetNewGeometryAssetName(string new3DAssetName)
        {
            var parameter = new ChangeAssetCommandParameter(new3DAssetName, Guid.Empty);
            projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(parameter);
        }

        /// <summary>
        /// Does what SetGeometryAssets does, for sheet assets, and also refreshes the legacy sheet
        /// set notice: false without a model, otherwise the value the model reports.
        /// </summary>
        private void SetSheetSetAssets()
        {
            if (projectModel == null)
            {
                SetShowLegacySheetSetInfo(false);
                return;
            }

            var assets = projectModel.SheetSetAssets;
            var selectedId = projectModel.SheetSetAsset?.ObjectId;

            // Drop the assets (and the active id) when disconnected/no account.
            if (!IsSelectedProjectAvailable())
            {
                selectedId = null;
                assets = new List<DomainThreeDModelDynamicAsset>();
            }

            SetSheetSetAssets(AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets)), GetActiveAssetId(assets, selectedId));

            if (projectModel.IsNewSheetAssetInProgress)
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetNewSheetAssetNameEvent({ToJsString(projectModel.SheetSetAsset?.Name)})");
            }

            SetShowLegacySheetSetInfo();
        }

        private void SetSheetSetAssets(string assetsJson, Guid? assetId)
        {
            var activeAssetId = assetId.HasValue && assetId.Value != Guid.Empty ? $"\"{assetId}\"" : "undefined";
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaSheetAssetListEvent({assetsJson}, {activeAssetId})");
        }

        // Selected id only if it refers to an asset we're sending. Keeps the active id and
        // the list from drifting apart while one of them is still being repopulated.
        private static Guid? GetActiveAssetId(IEnumerable<DomainThreeDModelDynamicAsset> assets, Guid? selectedId)
        {
            // For example, selected id X with the list [Y, Z] returns null, so the page receives
            // undefined.
            return selectedId.HasValue && selectedId.Value != Guid.Empty && assets.Any(a => a.ObjectId == selectedId.Value)
                ? selectedId
                : null;
        }

        /// <summary>
        /// Same order as SetNewGeometryAssetInProgress: the name first, then the flag.
        /// </summary>
        private void SetNewSheetAssetInProgress()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetNewSheetAssetNameEvent({ToJsString(projectModel?.SheetSetAsset?.Name)})");
            ExecuteScriptAsync($"Zalsavex.Noodle.SendNewSheetAssetInProgressEvent({(projectModel?.IsNewSheetAssetInProgress == true).ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// Sends the typed sheet asset name to the change command with Guid.Empty as the id, like
        /// the 3D case.
        /// </summary>
        private void SetNewSheetAssetName(string newSheetAssetName)
        {
            var parameter = new ChangeAssetCommandParameter(newSheetAssetName, Guid.Empty);
            projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(parameter);
        }

        private void SetLiveStreamChecked()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetLiveStreamCheckedEvent({(projectModel?.IsLiveStreamChecked == true).ToString().ToLowerInvariant()})");
        }

        private void SetActiveSheetSetName()
        {
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetNameEvent({ToJsString(projectModel?.ActiveSheetSetName)})");
        }

        /// <summary>
        /// A null Mentions sends nothing.
        /// </summary>
        private void SetMentionableUsers()
        {
            if (projectModel?.Mentions != null)
            {
                var mentionableUsersListJson = DomainToJsonConverter.SerializeUsers(projectModel.Mentions);
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaMentionableUsersListEvent({mentionableUsersListJson})");
            }
        }

        /// <summary>
        /// With no views, one script sends both the active-view event and the view-list event with
        /// no arguments, the active view first. A non-empty list sends only the list, and
        /// SetActive3dView sends the active view.
        /// </summary>
        private void SetViews3d()
        {
            var views3d = Data?.Views3d;

            if (views3d == null || !views3d.Any())
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActive3dViewEvent();Zalsavex.Noodle.SendSet3DViewsEvent();");
                return;
            }

            var views3dJson = AlmetiaJsonSerializer.Serialize(views3d);
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSet3DViewsEvent({views3dJson})");
        }

        /// <summary>
        /// Null or whitespace sends the event with no argument. Otherwise the view id goes out in
        /// double quotes.
        /// </summary>
        private void SetActive3dView()
        {
            var active3dView = Data?.Active3dView;

            if (string.IsNullOrWhiteSpace(active3dView))
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActive3dViewEvent()");
                return;
            }
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActive3dViewEvent(\"{active3dView}\")");
        }

        /// <summary>
        /// Same pattern as SetViews3d: an empty result sends the active-set event and the list
        /// event together with no arguments.
        /// </summary>
        private void SetSheetSets()
        {
            var sheetSets = Data?.SheetSets;

            if (sheetSets == null || !sheetSets.Any())
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetEvent();Zalsavex.Noodle.SendSetSheetSetsEvent();");
                return;
            }

            var sheetSetJson = AlmetiaJsonSerializer.Serialize(sheetSets);
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetSetsEvent({sheetSetJson})");
        }

        /// <summary>
        /// Null or whitespace sends the event with no argument. Otherwise the sheet set id goes out
        /// in double quotes.
        /// </summary>
        private void SetActiveSheetSet()
        {
            var activeSheetSet = Data?.ActiveSheetSet;

            if (string.IsNullOrWhiteSpace(activeSheetSet))
            {
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetEvent()");
                return;
            }
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetEvent(\"{activeSheetSet}\")");
        }

        /// <summary>
        /// Drops assets with blank names, converts each to the core asset and then to the JSON
        /// object model, drops null conversions, and orders by CreatedTimestamp, newest first. The
        /// sequence is lazy, so this runs when the serializer enumerates it.
        /// </summary>
        private static IEnumerable<Almetia.Core.Serialization.Json.Model.IAlmetiaObject> GetOrderedAssets(IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            return assets
                .Where(a => !string.IsNullOrWhiteSpace(a.Name))
                .Select(a => AssetConverter.ToAlmetia(a))
                .Where(a => a != null)
                .Select(a => AlmetiaObjectConverter.Convert(a))
                .OrderByDescending(a => a.CreatedTimestamp);
        }

        /// <summary>
        /// True only when Project is set and Projects contains an equal entry by
        /// DomainProject.Equals. It decides whether SetProjects and SetProjectId send a real id and
        /// whether both asset lists are sent or blanked.
        /// </summary>
        private bool IsSelectedProjectAvailable()
        {
            return projectModel?.Project != null && projectModel.Projects.Any(p => p.Equals(projectModel.Project));
        }

        /// <summary>
        /// Reads AssetName and AssetId only when data is a dictionary that contains them. For
        /// example, AssetName "A" with AssetId "x" yields ("A", Guid.Empty), and a payload that is
        /// not a dictionary yields an empty name and Guid.Empty.
        /// </summary>
        private static ChangeAssetCommandParameter HandleChangeAssetMessage(dynamic data)
        {
            string assetName = data is IDictionary<string, object> dic && dic.ContainsKey("AssetName") ? data.AssetName : string.Empty;
            string assetIdStr = data is IDictionary<string, object> dic2 && dic2.ContainsKey("AssetId") ? data.AssetId : string.Empty;
            var assetId = Guid.TryParse(assetIdStr, out var id) ? id : Guid.Empty;
            return new ChangeAssetCommandParameter(assetName, assetId);
        }

        /// <summary>
        /// Called on every Data assignment, including reassigning the same model, so a change in
        /// the wrapper's access state can swap the child.
        /// </summary>
        private void BindAccessBlockedView()
        {
            // Prefer the project model's child; fall back to the wrapper's child while
            // the project model is not available.
            accessBlockedView.Data = projectModel?.AccessBlockedViewModel
                ?? (parentView.Data as NoodleViewModel)?.AccessBlockedViewModel;
        }

        /// <summary>
        /// Sends nothing without a model. Otherwise ActivePanel goes out in double quotes through
        /// its string form.
        /// </summary>
        private void SetActivePanel()
        {
            if (projectModel == null) return;
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActivePanelIdEvent(\"{projectModel.ActivePanel}\")");
        }

        /// <summary>
        /// Sends the action in single quotes, and only when it is set. A null action sends nothing.
        /// </summary>
        private void SetRevitEditModeBlockedAction()
        {
            var action = projectModel?.RevitEditModeBlockedAction;
            if (action is not null)
                ExecuteScriptAsync($"Zalsavex.Noodle.SendSetRevitEditModeBlockedActionEvent('{action}')");
        }

        /// <summary>
        /// Hide resolved threads on the comments-panel list. Removes every resolved root AND its
        /// reply descendants in one pass. Reply rows are checked against the resolved set through
        /// TargetObjectId, so replies of a resolved thread don't leak past a status-only filter.
        /// </summary>
        private static IEnumerable<DomainComment> WithoutResolvedThreads(IEnumerable<DomainComment> comments)
        {
            // Reuses the input when it is already a collection and otherwise copies it to a list,
            // because it is enumerated twice below.
            var commentList = comments as IReadOnlyCollection<DomainComment> ?? comments.ToList();
            var resolvedRootIds = new HashSet<Guid>();
            foreach (var comment in commentList)
            {
                // A root is a comment with no TargetObjectId. Only roots whose Status equals
                // "Resolved", ignoring case, are collected.
                if (!comment.TargetObjectId.HasValue
                    && string.Equals(comment.Status, "Resolved", StringComparison.OrdinalIgnoreCase))
                {
                    resolvedRootIds.Add(comment.ObjectId);
                }
            }

            // With no resolved roots, the list is returned unfiltered.
            if (resolvedRootIds.Count == 0)
            {
                return commentList;
            }

            // Drops a comment if it is a resolved root or if its TargetObjectId points at one. For
            // example, with resolved root R and reply A targeting R, both are removed, while an
            // open root keeps its replies.
            return commentList.Where(comment =>
                !resolvedRootIds.Contains(comment.ObjectId)
                && (comment.TargetObjectId is not Guid targetId || !resolvedRootIds.Contains(targetId)));
        }
    }
}
