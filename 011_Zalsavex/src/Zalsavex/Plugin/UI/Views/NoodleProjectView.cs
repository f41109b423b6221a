/*
 * Keeps a web panel in step with a project view model and turns the panel's events into model
 * calls. Outgoing state is sent as JavaScript calls on Zalsavex.Noodle, passed through the parent
 * view's ExecuteScriptAsync. Incoming messages reach HandleWebAppEvent, which maps each event name
 * to a command, setter or helper on the model. Assigning Data subscribes to the model's
 * PropertyChanged and to its Projects collection and then pushes the full state through
 * RefreshView; after that, each property change reruns only the matching Set methods. Zalsavex2
 * mode, read from options on every access, changes how project keys are encoded and parsed.
 */
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.Core.Serialization.Json.Model;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.UI.Commands;
using Zalsavex.Plugin.UI.Models;
using Zalsavex.Plugin.UI.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Zalsavex.Plugin.UI.Views
{
    public class NoodleProjectView
    {
        private readonly NoodleView parentView;
        private readonly AccessBlockedView accessBlockedView;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        /// <summary>
        /// The current view model; null until Data is first assigned, and most Set methods send an
        /// empty or cleared state to the panel while it is null.
        /// </summary>
        NoodleProjectViewModel projectModel;
        /// <summary>
        /// The Projects collection that currently holds this view's CollectionChanged handler, kept
        /// apart from the model so the handler can still be detached from the old collection after
        /// the model has replaced it.
        /// </summary>
        System.Collections.ObjectModel.ObservableCollection<DomainProject> currentProjects;

        /// <summary>
        /// Read from CurrentValue on each access rather than cached, so a changed option affects
        /// the next script that is built.
        /// </summary>
        public bool IsZalsavex2 => coreOptionsMonitor.CurrentValue.IsZalsavex2;

        public NoodleProjectViewModel Data
        {
            get => projectModel;

            set
            {
                // Assigning the same model skips resubscription and the full refresh, but the
                // access-blocked data is still re-resolved, because it can come from the parent
                // view's model.
                if (this.projectModel == value)
                {
                    BindAccessBlockedView();
                    return;
                }

                // Detach from the old model first; otherwise its later property changes would keep
                // pushing scripts through this view.
                if (this.projectModel is INotifyPropertyChanged oldInpc)
                    oldInpc.PropertyChanged -= this.OnDataPropertyChanged;

                this.projectModel = value;

                if (this.projectModel is INotifyPropertyChanged inpc)
                    inpc.PropertyChanged += this.OnDataPropertyChanged;

                // Must run after the field is assigned, because it reads the new model's Projects.
                this.RebindCurrentProjects();

                // Binding comes before RefreshView because RefreshView begins by refreshing the
                // access-blocked view, which then sees the new data.
                BindAccessBlockedView();
                this.RefreshView();
            }
        }

        public NoodleProjectView(NoodleView parentView, IOptionsMonitor<CorePluginOptions> coreOptionsMonitor)
        {
            this.parentView = parentView;
            // The access-blocked view gets this view's script method, so its scripts reach the
            // panel through the same parent channel.
            this.accessBlockedView = new AccessBlockedView(this.ExecuteScriptAsync);
            this.coreOptionsMonitor = coreOptionsMonitor;
        }

        /// <summary>
        /// Pushes every piece of state to the panel in a fixed order. The current project id
        /// travels inside SetProjects, and legacy sheet-set info inside SetSheetSetAssets.
        /// Mentionable users are not sent here; they go out only when the Mentions property
        /// changes.
        /// </summary>
        public void RefreshView()
        {
            this.accessBlockedView.RefreshView();
            this.SetOrganization();
            this.SetRevitEditModeBlockedAction();
            this.SetActivePanel();
            this.SetProjects();
            this.SetBoards();
            this.SetStreaming();
            this.SetPublishing();
            this.SetPublishingSheets();
            this.SetImportProject();
            this.SetImportAssets();
            this.SetImportAsset();
            this.SetImporting();
            this.SetAllowSelection();
            this.SetProgressBarValue();
            this.SetProgressBarText();

            // Import progress text and value are pushed only while an import runs; otherwise the
            // panel keeps whatever it last received.
            if (projectModel?.Importing ?? false)
            {
                this.SetImportProgressText();
                this.SetImportProgressValue();
            }

            this.SetStreamResultStatus();
            this.SetComments();
            this.SetSelectedCommentId();
            this.SetCommentSources();
            this.SyncShowResolvedCommentsToggle();
            this.SetShowSaveRecommendedStatus();
            this.SetShowNoProjectsMessage();
            this.SetNewGeometryAssetInProgress();
            this.SetNewSheetAssetInProgress();
            this.SetGeometryAssets();
            this.SetSheetSetAssets();
            this.SetLiveStreamChecked();
            this.SetActiveSheetSetName();
            this.SetViews3d();
            this.SetActive3dView();
            this.SetSheetSets();
            this.SetActiveSheetSet();
        }

        /// <summary>
        /// Reads event fields by dynamic member access on jsonObject.Data. Each command call goes
        /// through null-conditional access, so a missing model or command makes it a no-op. Event
        /// names not listed here do nothing in the switch, but every message still reaches the
        /// access-blocked view at the end.
        /// </summary>
        public void HandleWebAppEvent(string eventName, dynamic jsonObject)
        {
            switch (eventName)
            {
                case "noodleProjectChangeEvent":
                    {
                        // The key is resolved through FindProject, which can build a new
                        // DomainProject for a key that is not in the list; a null result drops the
                        // event.
                        string selectedProjectKey = (string)jsonObject.Data.ProjectId;
                        string selectedProjectName = (string)jsonObject.Data.ProjectName;
                        DomainProject selectedProject = FindProject(selectedProjectKey, selectedProjectName);
                        if (selectedProject != null)
                        {
                            ChangeProjectCommandParameter parameter = new ChangeProjectCommandParameter(selectedProject);
                            projectModel?.ChangeProjectCommand?.ExecuteIfCan(parameter);
                        }
                        break;
                    }
                case "noodleImportProjectChangeEvent":
                    {
                        string selectedProjectKey = (string)jsonObject.Data.ProjectId;
                        string selectedProjectName = (string)jsonObject.Data.ProjectName;
                        DomainProject selectedProject = FindProject(selectedProjectKey, selectedProjectName);
                        if (selectedProject != null)
                            projectModel?.SelectImportProject(selectedProject);
                        break;
                    }
                case "noodleImport3DAssetChangeEvent":
                    {
                        // HandleChangeAssetMessage never returns null; a missing or unparsable id
                        // comes back as Guid.Empty.
                        ChangeAssetCommandParameter parameter = HandleChangeAssetMessage(jsonObject.Data);
                        projectModel?.SelectImportAsset(parameter.Id, parameter.Name);
                        break;
                    }
                case "noodleImportingChangeEvent":
                    // The importing flag is set through a model method rather than a command, so
                    // no ExecuteIfCan check applies.
                    projectModel?.SetImporting((bool)jsonObject.Data.Importing);
                    break;
                case "noodleStreamingChangeEvent":
                    projectModel?.ChangeStreamingCommand?.ExecuteIfCan((bool)jsonObject.Data.Streaming);
                    break;
                case "noodlePublishing3dChangeEvent":
                    projectModel?.ChangePublishingCommand?.ExecuteIfCan((bool)jsonObject.Data.Publishing3d);
                    break;
                case "noodlePublishingSheetsChangeEvent":
                    projectModel?.ChangePublishingSheetsCommand?.ExecuteIfCan((bool)jsonObject.Data.PublishingSheets);
                    break;
                case "noodleHelpRevit3dEvent":
                    projectModel?.OpenHelpRevit3dCommand?.ExecuteIfCan();
                    break;
                case "noodleHelpRevitSheetsEvent":
                    projectModel?.OpenHelpRevitSheetsCommand?.ExecuteIfCan();
                    break;
                case "noodleLegacySheetSetLearnMoreClickedEvent":
                    projectModel?.ShowLegacySheetSetLearnMoreCommand?.ExecuteIfCan();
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
                    // A message whose data carries both ProjectId and a non-empty AssetId opens
                    // that exact model; any other message falls back to the generic open command.
                    if (this.TryOpenRequestedModel(jsonObject))
                        break;

                    projectModel?.OpenInZalsavexCommand?.ExecuteIfCan();
                    break;
                case "noodleAddCommentEvent":
                    projectModel?.PlaceCommentCommand?.ExecuteIfCan();
                    break;
                case "noodleCommentClickedEvent":
                    this.HandleNoodleCommentClickedEvent(jsonObject);
                    break;
                case "noodleCommentResolveEvent":
                    {
                        // A comment id that is not a Guid silently ignores the event.
                        if (!Guid.TryParse((string)jsonObject.Data.CommentId, out Guid commentId))
                            break;
                        // The integer is cast straight to DomainCommentStatus, so the panel must
                        // send the enum's numeric value.
                        DomainCommentStatus commentStatus = (DomainCommentStatus)(int)jsonObject.Data.Status;
                        projectModel?.SetCommentStatusCommand?.ExecuteIfCan(
                                                                    (commentId, commentStatus));
                        break;
                    }
                case "noodleCommentDeleteEvent":
                    {
                        // Assigning the dynamic value to a string variable forces a runtime
                        // conversion before TryParse.
                        string commentIdText = jsonObject.Data.CommentId;
                        if (!Guid.TryParse(commentIdText, out Guid commentId))
                            break;
                        projectModel?.DeleteCommentCommand?.ExecuteIfCan(commentId);
                        break;
                    }
                case "noodlePublishNew3DAssetEvent":
                    projectModel?.PublishNewGeometryAssetCommand?.ExecuteIfCan(false);
                    break;
                case "noodle3DAssetChangeEvent":
                    {
                        ChangeAssetCommandParameter parameter = HandleChangeAssetMessage(jsonObject.Data);
                        projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(parameter);
                        break;
                    }
                case "noodleNew3DAssetNameChangedEvent":
                    // A draft asset name is sent back to the model as a change-asset command, with
                    // Guid.Empty as the id.
                    this.SetNewGeometryAssetName(jsonObject.Data.Name);
                    break;
                case "noodlePublishNewSheetAssetEvent":
                    projectModel?.PublishNewSheetAssetCommand?.ExecuteIfCan(false);
                    break;
                case "noodleSheetAssetChangeEvent":
                    {
                        ChangeAssetCommandParameter parameter = HandleChangeAssetMessage(jsonObject.Data);
                        projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(parameter);
                        break;
                    }
                case "noodleNewSheetAssetNameChangedEvent":
                    this.SetNewSheetAssetName(jsonObject.Data.Name);
                    break;
                case "noodleCancelAssetNameChangedEvent":
                    // The asset type is read with "as string", so a missing or non-string value
                    // reaches the command as null.
                    projectModel?.CancelNewAssetDraftCommand?.ExecuteIfCan(
                                                                (jsonObject.Data as dynamic).assetType as string);
                    break;
                case "noodleEdit3DAssetNameEvent":
                    projectModel?.Edit3dAssetNameCommand?.ExecuteIfCan();
                    break;
                case "noodleEditSheetSetAssetNameEvent":
                    projectModel?.EditSheetSetAssetNameCommand?.ExecuteIfCan();
                    break;
                case "noodleLiveStreamChangeEvent":
                    if (projectModel == null) break;
                    // Written through the model's setter; if the model raises PropertyChanged for
                    // it, OnDataPropertyChanged sends the value back to the panel.
                    projectModel.IsLiveStreamChecked = (bool)jsonObject.Data.LiveStream;
                    break;
                case "noodleToggleShowResolvedCommentsEvent":
                    if (projectModel == null) break;
                    // If the model raises PropertyChanged here, comments, comment sources and the
                    // toggle are all pushed again.
                    projectModel.ShowResolvedComments = (bool)jsonObject.Data.ShowResolvedComments;
                    break;

                case "noodleChangeActiveRevit3dViewEvent":
                    {
                        projectModel?.ChangeActive3dView?.ExecuteIfCan((string)jsonObject.Data.ViewId);
                    }
                    break;

                case "noodleChangeActiveRevitSheetSetEvent":
                    {
                        projectModel?.ChangeActiveSheetSet?.ExecuteIfCan((string)jsonObject.Data.SheetSetId);
                    }
                    break;
                case "noodleTabChangeEvent":
                    {
                        projectModel?.PanelChangedCommand?.ExecuteIfCan(jsonObject.Data.Tab as string);
                    }
                    break;
            }

            // Runs for every message, handled above or not, so the access-blocked view can react
            // to its own events.
            this.accessBlockedView.HandleWebMessage(jsonObject);
        }

        /// <summary>
        /// Moves the collection handler from the previous project list to the model's current one.
        /// </summary>
        private void RebindCurrentProjects()
        {
            if (this.currentProjects != null)
            {
                this.currentProjects.CollectionChanged -= OnCurrentProjectsCollectionChanged;
            }

            // With no model this becomes null, and the handler stays detached until a model with a
            // project list is assigned.
            this.currentProjects = this.projectModel?.Projects;

            if (this.currentProjects != null)
            {
                this.currentProjects.CollectionChanged += OnCurrentProjectsCollectionChanged;
            }
        }

        /// <summary>
        /// Maps each model property name to the Set methods that depend on it. The case labels use
        /// nameof, so they follow renames of the model's properties; names not listed are ignored.
        /// </summary>
        private void OnDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A replaced project list needs the collection handler moved first. Then projects,
                // boards and both asset lists are pushed again, because the asset lists are
                // emptied when the selected project is no longer in the list.
                case nameof(projectModel.Projects):
                    // Refresh projects
                    this.RebindCurrentProjects();

                    this.SetProjects();
                    this.SetBoards();
                    this.SetGeometryAssets();
                    this.SetSheetSetAssets();
                    break;
                case nameof(projectModel.Boards):
                    this.SetBoards();
                    this.SetGeometryAssets();
                    this.SetSheetSetAssets();
                    break;
                // Only the current project key is sent here; the project list itself is left as
                // is.
                case nameof(projectModel.Project):
                    this.SetProjectId();
                    break;
                case nameof(projectModel.Streaming):
                    this.SetStreaming();
                    break;
                case nameof(projectModel.Publishing):
                    this.SetPublishing();
                    break;
                case nameof(projectModel.PublishingSheets):
                    this.SetPublishingSheets();
                    break;
                case nameof(projectModel.AllowSelection):
                    this.SetAllowSelection();
                    break;
                case nameof(projectModel.ProgressBarValue):
                    this.SetProgressBarValue();
                    break;
                case nameof(projectModel.ProgressBarText):
                    this.SetProgressBarText();
                    break;
                case nameof(projectModel.ImportProject):
                    this.SetImportProject();
                    break;
                case nameof(projectModel.ImportAssets):
                    this.SetImportAssets();
                    break;
                case nameof(projectModel.ImportAsset):
                    this.SetImportAsset();
                    break;
                // Importing also changes the selection flag, since SetAllowSelection blocks
                // selection during an import.
                case nameof(projectModel.Importing):
                    this.SetImporting();
                    this.SetAllowSelection();
                    break;
                case nameof(projectModel.ImportProgressText):
                    this.SetImportProgressText();
                    break;
                case nameof(projectModel.ImportProgressValue):
                    this.SetImportProgressValue();
                    break;
                case nameof(projectModel.StreamResultStatus):
                    this.SetStreamResultStatus();
                    break;
                case nameof(projectModel.Comments):
                    this.SetComments();
                    break;
                case nameof(projectModel.CommentSources):
                    this.SetCommentSources();
                    break;
                case nameof(projectModel.OrganizationId):
                    this.SetOrganization();
                    break;
                case nameof(projectModel.IsShowSaveRecommendedStatus):
                    this.SetShowSaveRecommendedStatus();
                    break;
                case nameof(projectModel.IsShowNoProjectsMessage):
                    this.SetShowNoProjectsMessage();
                    break;
                case nameof(projectModel.GeometryAssets):
                    this.SetGeometryAssets();
                    break;
                // A changed selection resends the whole list, because the active id is sent
                // together with the list.
                case nameof(projectModel.GeometryAsset):
                    this.SetGeometryAssets();
                    break;
                case nameof(projectModel.IsNewGeometryAssetInProgress):
                    this.SetNewGeometryAssetInProgress();
                    break;
                case nameof(projectModel.SheetSetAssets):
                    this.SetSheetSetAssets();
                    break;
                case nameof(projectModel.SheetSetAsset):
                    this.SetSheetSetAssets();
                    break;
                case nameof(projectModel.IsNewSheetAssetInProgress):
                    this.SetNewSheetAssetInProgress();
                    break;
                case nameof(projectModel.IsLiveStreamChecked):
                    this.SetLiveStreamChecked();
                    break;
                case nameof(projectModel.ActiveSheetSetName):
                    this.SetActiveSheetSetName();
                    break;
                case nameof(projectModel.Mentions):
                    this.SetMentionableUsers();
                    break;
                // The filter in SetComments depends on this flag, so comments, sources and the
                // toggle state are refreshed together.
                case nameof(projectModel.ShowResolvedComments):
                    this.SetComments();
                    this.SetCommentSources();
                    this.SyncShowResolvedCommentsToggle();
                    break;
                case nameof(projectModel.SelectedCommentId):
                    this.SetSelectedCommentId();
                    break;
                case nameof(projectModel.Views3d):
                    this.SetViews3d();
                    break;
                case nameof(projectModel.Active3dView):
                    this.SetActive3dView();
                    break;
                case nameof(projectModel.SheetSets):
                    this.SetSheetSets();
                    break;
                case nameof(projectModel.ActiveSheetSet):
                    this.SetActiveSheetSet();
                    break;

                case nameof(projectModel.RevitEditModeBlockedAction):
                    this.SetRevitEditModeBlockedAction();
                    break;

                case nameof(projectModel.ActivePanel):
                    this.SetActivePanel();
                    break;
            }
        }

        /// <summary>
        /// Adding or removing projects in the subscribed collection resends only the project and
        /// board lists.
        /// </summary>
        private void OnCurrentProjectsCollectionChanged(object sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.SetProjects();
            this.SetBoards();
        }

        /// <summary>
        /// Every script built by this view, and by the access-blocked view, goes through here to
        /// the parent view.
        /// </summary>
        private void ExecuteScriptAsync(string script)
        {
            this.parentView.ExecuteScriptAsync(script);
        }

        private void SetProjects()
        {
            if (projectModel == null || projectModel.Projects.Count <= 0)
            {
                // The empty list keeps the same arity as the full call: in Zalsavex2 mode a null
                // current project is passed as the second argument.
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectListEvent([]{(this.IsZalsavex2 ? ", null" : string.Empty)})");
                return;
            }

            // Projects is dereferenced without a null check here; the guard above has already read
            // its Count.
            var projectsSerial = DomainToJsonConverter.SerializePluginProjects(projectModel.Projects, this.IsZalsavex2);
            // "0" stands for no selection. It is also used when the model's Project is set but no
            // longer in the list: for example, a removed project yields "0", which becomes null in
            // Zalsavex2 mode and "\"0\"" otherwise.
            string projectIdLiteral = "0";
            if (this.IsSelectedProjectAvailable() && projectModel.Project != null)
                projectIdLiteral = DomainToJsonConverter.GetWireProjectId(projectModel.Project, this.IsZalsavex2);

            // In Zalsavex2 mode "no project" is sent as JavaScript null rather than the quoted "0".
            // Example: no selection gives null in Zalsavex2 mode and "0" otherwise.
            string currentProjectLiteral = this.IsZalsavex2 && projectIdLiteral == "0"
                ? "null"
                : $"\"{projectIdLiteral}\"";

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectListEvent({projectsSerial}, {currentProjectLiteral})");
        }

        /// <summary>
        /// Sends only the current project key, with the same encoding as SetProjects. Nothing at
        /// all is sent when there is no model or the list is empty, so the panel keeps its earlier
        /// value.
        /// </summary>
        private void SetProjectId()
        {
            if (projectModel == null || projectModel.Projects.Count <= 0)
                return;

            string projectIdLiteral = "0";
            if (projectModel.Project != null && this.IsSelectedProjectAvailable())
                projectIdLiteral = DomainToJsonConverter.GetWireProjectId(projectModel.Project, this.IsZalsavex2);

            string projectKeyLiteral = this.IsZalsavex2 && projectIdLiteral == "0"
                ? "null"
                : $"\"{projectIdLiteral}\"";

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaProjectEvent({projectKeyLiteral})");
        }

        /// <summary>
        /// A call without arguments clears the panel's board list. Boards that convert to null are
        /// dropped before the generic Almetia conversion and serialization.
        /// </summary>
        private void SetBoards()
        {
            if (projectModel == null || !projectModel.Boards.Any())
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetAlmetiaBoardListEvent()");
                return;
            }

            string boards = AlmetiaJsonSerializer.Serialize(
                projectModel.Boards
                    .Select(b => BoardConverter.ToAlmetia(b))
                    .Where(b => b != null)
                    .Cast<Almetia.Core.Model.Board>()
                    .Select(b => AlmetiaObjectConverter.Convert(b)));

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaBoardListEvent({boards})");
        }

        private void SetStreaming()
        {
            // bool.ToString() gives "True" or "False", so it is lowercased to form a JavaScript
            // literal; a null model sends false.
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendStreamingChangeEvent({(projectModel?.Streaming ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetPublishing()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendPublishing3dChangeEvent({(projectModel?.Publishing ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetPublishingSheets()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendPublishingSheetsChangeEvent({(projectModel?.PublishingSheets ?? false).ToString().ToLowerInvariant()})");
        }

        /// <summary>
        /// A disconnected import project is treated like none, and the event is sent without
        /// arguments to clear it. Example: in Zalsavex2 mode a wire id of "0" is sent as null.
        /// </summary>
        private void SetImportProject()
        {
            if (projectModel?.ImportProject == null || projectModel.ImportProject.IsDisconnected())
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetImportAlmetiaProjectEvent()");
                return;
            }

            string projectIdLiteral = DomainToJsonConverter.GetWireProjectId(projectModel.ImportProject, this.IsZalsavex2);
            string projectKeyLiteral = this.IsZalsavex2 && projectIdLiteral == "0"
                ? "null"
                : $"\"{projectIdLiteral}\"";

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportAlmetiaProjectEvent({projectKeyLiteral})");
        }

        /// <summary>
        /// Nothing is sent without a model. Unlike the geometry and sheet lists, the import
        /// selection is not checked against the asset list.
        /// </summary>
        private void SetImportAssets()
        {
            if (projectModel == null)
                return;

            IEnumerable<DomainThreeDModelDynamicAsset> importAssets = projectModel.ImportAssets;
            Guid? importSelectId = projectModel.ImportAsset.ObjectId;

            // Without a connected import project the panel receives an empty list and no
            // selection, whatever the model still holds.
            if (projectModel.ImportProject == null || projectModel.ImportProject.IsDisconnected())
            {
                importSelectId = null;
                importAssets = new List<DomainThreeDModelDynamicAsset>();
            }

            // Both null and Guid.Empty become the JavaScript value undefined, so no asset is
            // marked active.
            string activeSelectLiteral = importSelectId.HasValue && importSelectId.Value != Guid.Empty
                ? $"\"{importSelectId}\""
                : "undefined";

            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetImportAlmetia3DAssetListEvent({AlmetiaJsonSerializer.Serialize(GetOrderedAssets(importAssets))}, {activeSelectLiteral})");
        }

        private void SetImportAsset()
        {
            // A null model yields a null id here, so it takes the same clearing branch as
            // Guid.Empty.
            Guid? assetId = projectModel?.ImportAsset.ObjectId;
            if (assetId == Guid.Empty || assetId == null)
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetImportAlmetia3DAssetEvent()");
            else
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportAlmetia3DAssetEvent(\"{assetId}\")");
        }

        private void SetImporting()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendImportingChangeEvent({(projectModel?.Importing ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetImportProgressText()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetImportProgressTextEvent({projectModel?.ImportProgressText ?? string.Empty})");
        }

        private void SetImportProgressValue()
        {
            // The clamp runs only for values above zero: 150 becomes 100 and 42 stays 42, while
            // zero and negative values are sent unchanged.
            var progress = projectModel?.ImportProgressValue ?? 0;
            if (progress > 0)
                progress = Math.Min(100, Math.Max(0, progress));

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetImportProgressBarValueEvent({progress})");
        }

        /// <summary>
        /// Resolves a project key from the panel. An exact match on the wire id comes first.
        /// Otherwise a new DomainProject is built from the key: a Guid in Zalsavex2 mode, or a
        /// positive long. Empty, null or unparsable keys give null.
        /// </summary>
        private DomainProject FindProject(string selectedProjectKey, string selectedProjectName)
        {
            if (projectModel?.Projects == null || string.IsNullOrEmpty(selectedProjectKey))
                return null;

            // Matching uses the same wire encoding as outgoing project ids, so a key the panel
            // received from SetProjects resolves to the model's own instance.
            var directMatch = projectModel.Projects.FirstOrDefault(
                p => DomainToJsonConverter.GetWireProjectId(p, this.IsZalsavex2) == selectedProjectKey);
            if (directMatch != null)
                return directMatch;

            // Guid keys are accepted only in Zalsavex2 mode. Example: with no list match, "42"
            // becomes a project with ProjectId 42 in either mode, while "0", "-3" or a Guid
            // outside Zalsavex2 mode give null.
            if (this.IsZalsavex2 && Guid.TryParse(selectedProjectKey, out Guid projectGuid))
            {
                return new DomainProject
                {
                    ProjectGuid = projectGuid,
                    ProjectName = selectedProjectName ?? string.Empty
                };
            }

            if (long.TryParse(selectedProjectKey, out long projectId) && projectId > 0)
            {
                return new DomainProject
                {
                    ProjectId = projectId,
                    ProjectName = selectedProjectName ?? string.Empty
                };
            }

            return null;
        }

        /// <summary>
        /// Opens the requested project and asset when the message data carries both ProjectId and AssetId.
        /// </summary>
        private bool TryOpenRequestedModel(object jsonObject)
        {
            // The message must be dictionary-shaped down to Data; any missing piece returns false
            // so the caller can use the generic open command.
            if (projectModel == null || !(jsonObject is IDictionary<string, object> message) ||
                !message.TryGetValue("Data", out object dataObject) || !(dataObject is IDictionary<string, object> data))
                return false;

            if (!data.TryGetValue("AssetId", out object assetIdObject) ||
                !Guid.TryParse(assetIdObject?.ToString(), out Guid assetId) || assetId == Guid.Empty)
                return false;

            if (!data.TryGetValue("ProjectId", out object projectIdObject))
                return false;

            // The name is passed as null, so a project built from the key gets an empty
            // ProjectName.
            var project = this.FindProject(projectIdObject?.ToString(), null);
            if (project == null)
                return false;

            projectModel.OpenModelInZalsavex(project, assetId);
            return true;
        }

        private void SetAllowSelection()
        {
            // Selection is allowed unless the model forbids it or an import is running; with no
            // model it defaults to true.
            var allowSelectionFlag = (projectModel?.AllowSelection ?? true) && !(projectModel?.Importing ?? false);

            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendAllowSelectionEvent({allowSelectionFlag.ToString().ToLowerInvariant()})");
        }

        private void SetProgressBarValue()
        {
            // Uses the same rule as the import progress: only positive values are clamped to at
            // most 100.
            var progress = projectModel?.ProgressBarValue ?? 0;
            if (progress > 0)
                progress = Math.Min(100, Math.Max(0, progress));

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetProgressBarValueEvent({progress})");
        }

        private void SetProgressBarText()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetProgressTextEvent({projectModel?.ProgressBarText ?? string.Empty})");
        }

        private void SetStreamResultStatus()
        {
            // The status enum's ToString name is sent quoted; with no model it is
            // StreamResultStatus.None.
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetStreamResultStatusEvent(\"{projectModel?.StreamResultStatus ?? Core.StreamResultStatus.None}\")");
        }

        private void SetComments()
        {
            // Resolved threads are filtered only when ShowResolvedComments is explicitly false, so
            // a null model sends an empty, unfiltered list.
            IEnumerable<DomainComment> domainComments = projectModel?.Comments ?? Enumerable.Empty<DomainComment>();
            if (projectModel?.ShowResolvedComments == false)
                domainComments = WithoutResolvedThreads(domainComments);

            string comments = AlmetiaJsonSerializer.Serialize(
                domainComments
                    .Select(c => CommentConverter.ToAlmetia(c))
                    .Where(c => c != null)
                    .Cast<AlmetiaComment>()
                    .Select(c => AlmetiaObjectConverter.Convert(c)));

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaCommentsEvent({comments})");
        }

        private void SetCommentSources()
        {
            // With no model an empty dictionary is serialized, which clears the panel's sources.
            string commentSources = AlmetiaJsonSerializer.Serialize(projectModel?.CommentSources
                                                                 ?? new Dictionary<Guid, Core.Comments.CommentSources>());

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetCommentSourcesEvent({commentSources})");
        }

        private void SetSelectedCommentId()
        {
            // Null and Guid.Empty both clear the selection by sending the event without an
            // argument.
            Guid? selectedCommentId = projectModel?.SelectedCommentId;
            if (selectedCommentId.HasValue && selectedCommentId != Guid.Empty)
            {
                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSelectedCommentIdEvent(\"{selectedCommentId}\")");
                return;
            }

            this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetSelectedCommentIdEvent()");
        }

        private void SyncShowResolvedCommentsToggle()
        {
            // Only an explicit false sends false; a null model counts as showing resolved
            // comments, matching the filter in SetComments.
            this.ExecuteScriptAsync(projectModel?.ShowResolvedComments == false ? "Zalsavex.Noodle.SendSetToggleShowResolvedCommentsEvent(false)": "Zalsavex.Noodle.SendSetToggleShowResolvedCommentsEvent(true)");
        }

        private void SetOrganization()
        {
            // ?? binds tighter than ?:, so a null model counts as having no organization. The id
            // is then omitted and the event is called with no argument.
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetAlmetiaOrganizationEvent({(projectModel?.OrganizationId.HasValue ?? false ? $"\"{projectModel.OrganizationId}\"" : string.Empty)})");
        }

        private void HandleNoodleCommentClickedEvent(dynamic message)
        {
            try
            {
                // The dynamic comment is round-tripped through JSON into a typed Comment and then
                // converted to the domain model. A conversion that yields null passes null to the
                // command.
                string data = AlmetiaJsonSerializer.Serialize(message.Data.Comment);
                AlmetiaComment almetiaComment =
                    AlmetiaObjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<Comment>(data)) as AlmetiaComment;
                DomainComment comment = almetiaComment != null ? CommentConverter.ToDomain(almetiaComment) : null;
                projectModel?.SelectCommentCommand?.ExecuteIfCan(comment);
            }
            catch (Exception)
            {
                // Any failure while parsing or converting still runs the select command, now
                // without a comment argument.
                projectModel?.SelectCommentCommand?.ExecuteIfCan();
            }
        }

        private void SetShowSaveRecommendedStatus()
        {
            // The flag is read by property name through GetPropertyValue on Data instead of
            // directly.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowSaveRecommendedStatusEvent({this.Data.GetPropertyValue<bool>("IsShowSaveRecommendedStatus").ToString().ToLowerInvariant()})");
        }

        private void SetShowNoProjectsMessage()
        {
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowNoProjectsMessageEvent({this.Data.GetPropertyValue<bool>("IsShowNoProjectsMessage").ToString().ToLowerInvariant()})");
        }

        private void SetShowLegacySheetSetInfo()
        {
            // Shown only when the model reports the selected sheet set as legacy; a null model
            // gives false. Called only from SetSheetSetAssets.
            this.SetShowLegacySheetSetInfo(this.projectModel?.IsSelectedSheetSetLegacy() ?? false);
        }

        private void SetShowLegacySheetSetInfo(bool show)
        {
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetShowLegacySheetSetInfoEvent({show.ToString().ToLowerInvariant()})");
        }

        private void SetGeometryAssets()
        {
            if (projectModel == null)
                return;

            IEnumerable<DomainThreeDModelDynamicAsset> assets = projectModel.GeometryAssets;
            Guid? selectId = projectModel.GeometryAsset?.ObjectId;

            // When the selected project is not in the project list, the panel gets an empty list
            // and no active asset.
            if (!this.IsSelectedProjectAvailable())
            {
                selectId = null;
                assets = new List<DomainThreeDModelDynamicAsset>();
            }

            // GetActiveAssetId drops a selection that is not among the assets being sent.
            this.SetGeometryAssets(AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets)),
                                    GetActiveAssetId(assets, selectId));

            // While a new geometry asset is being drafted, every list push is followed by the
            // draft name, escaped for a double-quoted literal.
            if (projectModel.IsNewGeometryAssetInProgress)
            {
                this.ExecuteScriptAsync(
                    $"Zalsavex.Noodle.SendSetNew3DAssetNameEvent(\"{EscapeForScriptString(projectModel.GeometryAsset?.Name)}\")");
            }
        }

        /// <summary>
        /// Null and Guid.Empty both become undefined, so no asset is marked active.
        /// </summary>
        private void SetGeometryAssets(string assetsJson, Guid? assetId)
        {
            string assetActiveId = assetId.HasValue && assetId != Guid.Empty
                ? $"\"{assetId}\""
                : "undefined";

            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetAlmetia3DAssetListEvent({assetsJson}, {assetActiveId})");
        }

        private void SetNewGeometryAssetInProgress()
        {
            // The draft name is sent before the in-progress flag; with no model both go out as an
            // empty name and false.
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetNew3DAssetNameEvent(\"{EscapeForScriptString(projectModel?.GeometryAsset?.Name)}\")");
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendNew3DAssetInProgressEvent({(projectModel?.IsNewGeometryAssetInProgress ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetNewGeometryAssetName(string new3DAssetName)
        {
            // The typed name travels with Guid.Empty as its id through the same command used for
            // picking an existing asset.
            var parameter = new ChangeAssetCommandParameter(new3DAssetName, Guid.Empty);
            projectModel?.ChangeGeometryAssetCommand?.ExecuteIfCan(parameter);
        }

        private void SetSheetSetAssets()
        {
            if (projectModel == null)
            {
                // With no model the legacy notice is hidden explicitly, since the later call to
                // SetShowLegacySheetSetInfo is not reached.
                this.SetShowLegacySheetSetInfo(false);
                return;
            }

            IEnumerable<DomainThreeDModelDynamicAsset> assets = projectModel.SheetSetAssets;
            Guid? selectId = projectModel.SheetSetAsset?.ObjectId;

            if (!this.IsSelectedProjectAvailable())
            {
                selectId = null;
                assets = new List<DomainThreeDModelDynamicAsset>();
            }

            this.SetSheetSetAssets(AlmetiaJsonSerializer.Serialize(GetOrderedAssets(assets)),
                                    GetActiveAssetId(assets, selectId));

            if (projectModel.IsNewSheetAssetInProgress)
            {
                this.ExecuteScriptAsync(
                    $"Zalsavex.Noodle.SendSetNewSheetAssetNameEvent(\"{EscapeForScriptString(projectModel.SheetSetAsset?.Name)}\")");
            }

            // Runs after every sheet-list push, so the legacy notice follows the current sheet-set
            // selection.
            this.SetShowLegacySheetSetInfo();
        }

        private void SetSheetSetAssets(string assetsJson, Guid? assetId)
        {
            string assetActiveId = assetId.HasValue && assetId != Guid.Empty
                ? $"\"{assetId}\""
                : "undefined";

            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetAlmetiaSheetAssetListEvent({assetsJson}, {assetActiveId})");
        }

        /// <summary>
        /// Selected asset id only when it still exists in the given assets.
        /// </summary>
        private static Guid? GetActiveAssetId(IEnumerable<DomainThreeDModelDynamicAsset> assets, Guid? selectedId)
        {
            // Example: with selectedId X and assets whose ids do not include X, this returns null,
            // and the panel receives undefined.
            if (!selectedId.HasValue || selectedId.Value == Guid.Empty ||
                !assets.Any(a => a.ObjectId == selectedId.Value))
                return null;

            return selectedId;
        }

        private void SetNewSheetAssetInProgress()
        {
            // Same order as the geometry draft: escaped name first, then the in-progress flag.
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetNewSheetAssetNameEvent(\"{EscapeForScriptString(projectModel?.SheetSetAsset?.Name)}\")");
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendNewSheetAssetInProgressEvent({(projectModel?.IsNewSheetAssetInProgress ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetNewSheetAssetName(string newSheetAssetName)
        {
            // The sheet draft name is sent with Guid.Empty, exactly as for geometry drafts.
            var parameter = new ChangeAssetCommandParameter(newSheetAssetName, Guid.Empty);
            projectModel?.ChangeSheetAssetCommand?.ExecuteIfCan(parameter);
        }

        private void SetLiveStreamChecked()
        {
            this.ExecuteScriptAsync(
                $"Zalsavex.Noodle.SendSetLiveStreamCheckedEvent({(projectModel?.IsLiveStreamChecked ?? false).ToString().ToLowerInvariant()})");
        }

        private void SetActiveSheetSetName()
        {
            // A null name is escaped to an empty string, so the panel always receives a quoted
            // string.
            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetNameEvent(\"{EscapeForScriptString(projectModel?.ActiveSheetSetName)}\")");
        }

        private void SetMentionableUsers()
        {
            // When Mentions is null nothing is sent, and the panel keeps its earlier list.
            if (projectModel?.Mentions != null)
            {
                string mentions = DomainToJsonConverter.SerializeUsers(projectModel.Mentions);

                this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetAlmetiaMentionableUsersListEvent({mentions})");
            }
        }

        private void SetViews3d()
        {
            var views = this.Data?.Views3d;

            // An empty or missing view list clears both the active view and the list in one
            // script. A non-empty list sends only the list; the active view comes from
            // SetActive3dView.
            if (views == null || !views.Any())
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetActive3dViewEvent();" +
                                        "Zalsavex.Noodle.SendSet3DViewsEvent();");
                return;
            }

            var data = AlmetiaJsonSerializer.Serialize(views);

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSet3DViewsEvent({data})");
        }

        private void SetActive3dView()
        {
            var active = this.Data?.Active3dView;

            // Null, empty or whitespace-only values clear the active view instead of sending a
            // blank id.
            if (string.IsNullOrWhiteSpace(active))
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetActive3dViewEvent()");
                return;
            }

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActive3dViewEvent(\"{EscapeForScriptString(active)}\")");
        }

        private void SetSheetSets()
        {
            var sheetSets =
                this.Data?.SheetSets;

            // Same pattern as 3D views: an empty list clears both the active sheet set and the
            // list.
            if (sheetSets == null || !sheetSets.Any())
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetActiveSheetSetEvent();" +
                                        "Zalsavex.Noodle.SendSetSheetSetsEvent();");
                return;
            }

            var data = AlmetiaJsonSerializer.Serialize(sheetSets);

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetSheetSetsEvent({data})");
        }

        private void SetActiveSheetSet()
        {
            var active = this.Data?.ActiveSheetSet;
            // A whitespace-only id counts as no active sheet set.
            if (string.IsNullOrWhiteSpace(active))
            {
                this.ExecuteScriptAsync("Zalsavex.Noodle.SendSetActiveSheetSetEvent()");
                return;
            }

            this.ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActiveSheetSetEvent(\"{EscapeForScriptString(active)}\")");
        }

        /// <summary>
        /// Assets with blank names are dropped before conversion, conversions that yield null are
        /// removed, and the rest are ordered newest first by CreatedTimestamp. Used for the
        /// geometry, sheet and import lists.
        /// </summary>
        private static IEnumerable<Almetia.Core.Serialization.Json.Model.IAlmetiaObject> GetOrderedAssets(IEnumerable<DomainThreeDModelDynamicAsset> assets)
        {
            return assets.Where(a => !string.IsNullOrWhiteSpace(a.Name))
                         .Select(a => AssetConverter.ToAlmetia(a))
                         .Where(a => a != null)
                         .Cast<Almetia.Core.Model.Assets.ThreeDModelDynamicAsset>()
                         .Select(a => AlmetiaObjectConverter.Convert(a))
                         .OrderByDescending(a => a.CreatedTimestamp);
        }

        private bool IsSelectedProjectAvailable()
        {
            // Membership uses DomainProject.Equals, so the result depends on how that type defines
            // equality; Projects is read without a null check once Project is non-null.
            return this.projectModel?.Project != null &&
                   this.projectModel.Projects.Any(p => p.Equals(this.projectModel.Project));
        }

        private static ChangeAssetCommandParameter HandleChangeAssetMessage(dynamic data)
        {
            string name = string.Empty;
            string id = string.Empty;
            // Only dictionary-shaped data is read. Missing keys leave empty strings, and an id
            // that does not parse becomes Guid.Empty. Example: data with only AssetName "A" gives
            // ("A", Guid.Empty).
            IDictionary<string, object> values = data as IDictionary<string, object>;
            if (values != null)
            {
                name = values.ContainsKey("AssetName") ? data.AssetName : string.Empty;
                id = values.ContainsKey("AssetId") ? data.AssetId : string.Empty;
            }
            if (!Guid.TryParse(id, out Guid assetId))
                assetId = Guid.Empty;
            return new ChangeAssetCommandParameter(name, assetId);
        }

        private void BindAccessBlockedView()
        {
            // The model's own access-blocked model is preferred. If it is missing, the parent's
            // model is used when it is a NoodleViewModel, and otherwise the access-blocked view
            // gets null.
            this.accessBlockedView.Data = this.projectModel?.AccessBlockedViewModel
                                          ?? (this.parentView.Data as NoodleViewModel)?.AccessBlockedViewModel;
        }

        private void SetActivePanel()
        {
            if (projectModel == null)
                return;

            // The panel id is formatted with ToString and quoted without escaping.
            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetActivePanelIdEvent(\"{projectModel.ActivePanel}\")");
        }

        private void SetRevitEditModeBlockedAction()
        {
            string action = projectModel?.RevitEditModeBlockedAction;
            // A null action sends nothing, so the panel keeps its previous value; an empty string
            // is still sent.
            if (action == null)
                return;

            ExecuteScriptAsync($"Zalsavex.Noodle.SendSetRevitEditModeBlockedActionEvent(\"{EscapeForScriptString(action)}\")");
        }

        private static string EscapeForScriptString(string value)
        {
            // Backslashes are replaced first so the backslashes added by the later replacements
            // are not doubled again. Example: a"b becomes a\"b. U+2028 and U+2029 are escaped
            // because older JavaScript does not allow them raw in string literals. Single quotes
            // pass through, so the result is meant only for double-quoted literals.
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\u2028", "\\u2028")
                .Replace("\u2029", "\\u2029");
        }

        /// <summary>
        /// Hides resolved threads from the comments bar. Active thread rows are kept; replies whose
        /// root is resolved are removed so the resolved discussion disappears from the list.
        /// </summary>
        private static IEnumerable<DomainComment> WithoutResolvedThreads(IEnumerable<DomainComment> comments)
        {
            // The input is materialized once, unless it is already a collection, because it is
            // enumerated twice below.
            IReadOnlyCollection<DomainComment> list = comments as IReadOnlyCollection<DomainComment>
                                                     ?? comments.ToList();
            var resolvedRootIds = new HashSet<Guid>();
            foreach (DomainComment comment in list)
            {
                // A root is a comment without a TargetObjectId; its status is compared to
                // "Resolved" ignoring case.
                if (!comment.TargetObjectId.HasValue &&
                    string.Equals(comment.Status, "Resolved",
                                  StringComparison.OrdinalIgnoreCase))
                    resolvedRootIds.Add(comment.ObjectId);
            }

            // With no resolved roots the list is returned unfiltered.
            if (resolvedRootIds.Count == 0)
                return list;

            // Removes each resolved root and the comments that target it directly; replies nested
            // deeper are kept. Example: resolved root R with replies r1 and r2, plus active root A
            // with reply a1, yields A and a1. The result is a lazy query over the materialized
            // list.
            return list.Where(comment =>
                              !resolvedRootIds.Contains(comment.ObjectId) &&
                              !(comment.TargetObjectId.HasValue &&
                                resolvedRootIds.Contains(comment.TargetObjectId.Value)));
        }
    }
}
