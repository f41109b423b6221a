/*
 * Implements a client transport over HTTP that reads and writes comments, assets, changesets,
 * projects, boards, metadata, user settings and organization data on a JSON API under the
 * configured endpoint. Each public operation builds a relative path and optional query pairs, then
 * calls one of the private GetHttp, PostJsonHttp, PutJsonHttp or DeleteHttp helpers. Those helpers
 * all go through CreateRequest, which refreshes and attaches the bearer token when auth is
 * enforced, and through EnsureSuccessStatusCode, which turns any non-success status into an
 * HttpRequestException. Response bodies are read as strings by ParseResponse and mapped from JSON
 * models to plugin models by converter classes. The injected HttpClient, auth flow and credentials
 * provider are shared by every call, and the auth flow gets a reference back to this instance at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Serialization.Json;
using Almetia.Core.Serialization.Json.Converter;
using Almetia.UserManagement.Common.Model;
using Almetia.UserManagement.Common.Serialization.Json.Converter;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Export;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Models.UserSettings;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.PluginUtils;
using Zalsavex.Plugin.Core.Serialization.Json.Converter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Comment = Almetia.Core.Serialization.Json.Model.Comment;
using Json = Almetia.Core.Serialization.Json.Model;
using Model = Almetia.Core.Model;

namespace Zalsavex.Plugin.Core.Transport
{
  public sealed class ServerTransport : ITransport, IDisposable
  {
    /// <summary>
    /// Lower bound, in seconds, that GetHttpClient applies to any non-negative timeout.
    /// </summary>
    private const int MinimumRequestTimeout = 30;
    /// <summary>
    /// Lower-cased name of the GZip encoding, sent as the Accept-Encoding value on every GET.
    /// </summary>
    private static readonly string acceptEncodingGZip = HttpContentEncodingFormat.GZip.ToString().ToLower();
    /// <summary>
    /// Types requested together by GetContainerAssets, each sent as its own object_types query
    /// pair.
    /// </summary>
    private static readonly Model.AlmetiaObjectType[] ContainerAssetsTypes = { Model.AlmetiaObjectType.ThreeDModelDynamicAsset, Model.AlmetiaObjectType.StaticAsset };
    private const string JsonContent = "application/json";
    private const string ProblemJsonContent = "application/problem+json";
    private const string ContentTypeHeader = "Content-Type";
    private const string ObjectTypesField= "object_types";
    private const string OrganizationIdField= "organizationId";
    private const string PermissionField= "permission";
    private const string ClientAppHeader ="X-CLIENT-APP";
    private const string ClientAppVersion ="X-CLIENT-VERSION";
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly ILogger logger;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly HttpClient httpClient;
    private readonly IAuthFlow authFlow;
    /// <summary>
    /// When false, CreateRequest neither refreshes the token nor adds an Authorization header.
    /// </summary>
    private readonly bool enforceAuth;
    /// <summary>
    /// Folder where failed bulk changeset bodies are written; an empty value turns that storage
    /// off.
    /// </summary>
    private readonly string tempFolder;
    private readonly ExternalIdType sourceSystem;
    /// <summary>
    /// Version of the executing assembly, sent with every request in the client version header.
    /// </summary>
    private readonly Version sourceVersion;

    public ServerTransport(IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
      IUserCredentialsProvider userCredentialsProvider, IAuthFlow authFlow, HttpClient httpClient ,ExternalIdType sourceSystem,bool enforceAuth = true, string tempFolder = "", ILogger logger = null)
    {
      this.coreOptionsMonitor = coreOptionsMonitor;
      this.userCredentialsProvider = userCredentialsProvider;
      this.httpClient = httpClient;
      this.authFlow = authFlow;
      this.sourceSystem = sourceSystem;
      this.enforceAuth = enforceAuth;
      this.tempFolder = tempFolder;
      this.logger = logger ?? NullLogger.Instance;
      this.sourceVersion = Assembly.GetExecutingAssembly().GetName().Version;
      // Gives the auth flow a reference back to this transport; it is the last step, so every
      // field is already set when the flow receives it.
      authFlow.Transport = this;
    }

    /// <summary>
    /// Builds a client that asks for JSON and decompresses GZip responses itself, which pairs with
    /// the Accept-Encoding header that GetHttp adds.
    /// </summary>
    public static HttpClient GetHttpClient(int requestTimeout)
    {
      
      var timeout = TimeSpan.FromSeconds(requestTimeout);
      
      // A negative value means no timeout; values from 0 to 29 are raised to 30, so 10 gives 30
      // seconds, while 60 stays 60 seconds.
      if (requestTimeout < 0)
      {
        timeout = Timeout.InfiniteTimeSpan;
      }
      else if (requestTimeout < MinimumRequestTimeout) 
      {
        timeout = TimeSpan.FromSeconds(MinimumRequestTimeout);
      }
      
      var handler = new HttpClientHandler
      {
        AutomaticDecompression = DecompressionMethods.GZip
      };

      var httpClient = new HttpClient(handler)
      {
        DefaultRequestHeaders =
        {
          Accept = {new MediaTypeWithQualityHeaderValue(JsonContent)}
        },
        Timeout = timeout
      };
      return httpClient;
    }
    public void Dispose()
    {
      // The transport takes ownership of the client passed to the constructor and disposes it
      // together with itself.
      httpClient.Dispose();
    }

    public Task CreateComment(Model.AlmetiaComment comment, long projectId, Guid assetId,
      CancellationToken cancellationToken)
    {
      // The comment's content is written to the information log along with its id.
      logger.LogInformation("Create comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
      var change = new Model.Change
      {
        AlmetiaObject = comment,
        ChangeType = ChangeType.Create,
      };
      // Each comment operation wraps one Change in a new changeset, so nothing is sent when no
      // user is logged in.
      return CreateAndSendChangeset(new[] {change}, projectId, assetId, cancellationToken);
    }

    public Task UpdateComment(Model.AlmetiaComment comment, long projectId, Guid assetId,
      CancellationToken cancellationToken)
    {
      logger.LogInformation("Update comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
      var change = new Model.Change
      {
        AlmetiaObject = comment,
        ChangeType = ChangeType.Modify,
      };
      return CreateAndSendChangeset(new[] {change}, projectId, assetId, cancellationToken);
    }

    public Task DeleteComment(Model.AlmetiaComment comment, long projectId, Guid assetId,
      CancellationToken cancellationToken)
    {
      logger.LogInformation("Delete comment: {CommentId}, with content: {Content}.", comment.ObjectId, comment.Content);
      var change = new Model.Change
      {
        AlmetiaObject = new AlmetiaDeletedObject {ObjectId = comment.ObjectId},
        ChangeType = ChangeType.Delete,
      };
      return CreateAndSendChangeset(new[] {change}, projectId, assetId, cancellationToken);
    }

    public async Task<IEnumerable<Model.AlmetiaComment>> GetCommentReplies(Guid commentId, long projectId,
      CancellationToken cancellationToken)
    {
      // Any failure, HTTP or deserialization, is logged and yields an empty sequence instead of an
      // exception.
      try
      {
        var response =
          await GetHttp(
            $"/v1/projects/{projectId}/comments/{commentId}/replies",
            cancellationToken);
        var stringResponse = await ParseResponse(response);
        var result = AlmetiaJsonSerializer.Deserialize<List<Comment>>(stringResponse);
        // The conversion is deferred: it runs when the caller enumerates, after this try block has
        // already returned, and each element that is not a comment becomes null.
        return result.Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as Model.AlmetiaComment);
      }
      catch (Exception e)
      {
        logger.LogError(e, "Failed to get comment replies.");
        return Enumerable.Empty<Model.AlmetiaComment>();
      }
    }

    public async Task<IEnumerable<IAlmetiaObject>> GetFlatSceneState(long projectId, Guid assetId, bool includeProperties, bool includeExternalProperties,
      CancellationToken cancellationToken)
    {
      try
      {
        // Booleans are sent lower-cased, so true becomes "true" rather than "True".
        var queryParameters = new Dictionary<string, string>
        {
          ["includeProperties"] = includeProperties.ToString().ToLowerInvariant(),
          ["includeExternalProperties"] = includeExternalProperties.ToString().ToLowerInvariant()
        };
        var response =
            await GetHttp(
                $"/v1/projects/{projectId}/assets/{assetId}/flatSceneState",
                cancellationToken,
                queryParameters
            );
            
        var stringResponse = await ParseResponse(response);
        var result = AlmetiaJsonSerializer.Deserialize<List<Json.IAlmetiaObject>>(stringResponse);
        // ToList forces conversion inside the try, so conversion errors are logged here and
        // rethrown like HTTP errors.
        return result.Select(PluginAlmetiaObjectConverter.ConvertFromJson).ToList();
      }
      catch (Exception e)
      {
        logger.LogError(e, "Failed to get flat scene state.");
        throw;
      }
    }

    public async Task<IEnumerable<Model.AlmetiaComment>> GetAssetComments(long projectId, Guid assetId,
      CancellationToken cancellationToken)
    {
      // No error handling here: HTTP and parse failures propagate to the caller, including through
      // GetLatestSceneState.
      var response =
        await GetHttp($"/v1/projects/{projectId}/assets/{assetId}/comments", cancellationToken);

      var stringResponse = await ParseResponse(response);
      var result = AlmetiaJsonSerializer
        .Deserialize<List<Comment>>(stringResponse)
        .Select(c => PluginAlmetiaObjectConverter.ConvertFromJson(c) as Model.AlmetiaComment);
      return result;
    }

    public async Task<Dictionary<Guid, ThreeDModelDynamicAsset>> GetLatestSceneState(long projectId,
      Guid assetId, CancellationToken cancellationToken)
    {
      // The result holds exactly one entry, keyed by assetId, whose asset carries only the asset's
      // comments as its child objects.
      var dict = new Dictionary<Guid, ThreeDModelDynamicAsset>();

      var comments = await GetAssetComments(projectId, assetId, cancellationToken);
      dict[assetId] = new ThreeDModelDynamicAsset
        {ObjectId = assetId, AlmetiaObjects = comments.ToList<IAlmetiaObject>()};

      return dict;
    }

    public async Task CreateAndSendChangeset(ICollection<Model.Change> changes,
      long projectId, Guid assetId, CancellationToken cancellationToken)
    {
      // Returns without sending or raising anything when no user is logged in, so callers cannot
      // tell that the change was dropped.
      if (!userCredentialsProvider.IsUserLoggedIn)
      {
        return;
      }

      // Each call creates a fresh changeset id and sends no parent changeset.
      var changesetId = Guid.NewGuid();
      await SendChangeset(new Model.Changeset
      {
        ChangesetId = changesetId,
        Changes = changes,
        ParentChangesetId = null,
        ProjectId = projectId
      }, projectId, assetId, cancellationToken);
    }

    public async Task CreateAndSendChangesetBulk(ICollection<Model.Change> changes,
      long projectId, CancellationToken cancellationToken)
    {
      // Generates the changeset id here; use the other overload when the caller needs to know the
      // id in advance.
      await CreateAndSendChangesetBulk(changes, Guid.NewGuid(), projectId, cancellationToken);
    }

    public async Task CreateAndSendChangesetBulk(ICollection<Model.Change> changes, Guid changeId,
      long projectId, CancellationToken cancellationToken)
    {
      await SendChangesetBulk(new Model.Changeset
        {ChangesetId = changeId, Changes = changes, ParentChangesetId = null, ProjectId = projectId}, projectId, cancellationToken);
    }
    /// <summary>
    /// Works in two phases: serialization errors of any kind are logged, reported through
    /// PluginEvents and rethrown; after that, only HttpRequestException from the send is caught and
    /// reported.
    /// </summary>
    public async Task SendChangeset(Model.Changeset request, long projectId, Guid assetId, CancellationToken cancellationToken)
    {
      var endpoint = $"/v1/projects/{projectId}/assets/{assetId}/changesets";
      var requestBody = string.Empty;
      try
      {
        var changeset = ChangesetRequestConverter.Convert(request);
        requestBody = AlmetiaJsonSerializer.Serialize(changeset);
      }
      catch (Exception e)
      {
        var message = $"Failed to convert changeset to Json. Url: {endpoint}.";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw;
      }

      try
      {
        var response = await PostJsonHttp(endpoint, requestBody, cancellationToken);
        logger.LogInformation("Send changeset: {StatusCode} Url: {Url}", response.StatusCode, endpoint);
        // The sent notification fires only after EnsureSuccessStatusCode has accepted the
        // response.
        PluginEvents.NotifySentChangeset(request.ChangesetId);
      }
      catch (HttpRequestException e)
      {
        // The failure message includes the whole request body, so it is written to the log and
        // passed to the failure event.
        var message = $"Failed to send changeset. Url: {endpoint} Request Body: {requestBody}";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw;
      }
    }

    /// <summary>
    /// Same conversion step as SendChangeset, but it posts to the project-wide changesets endpoint
    /// and hands the serialized body to the string overload.
    /// </summary>
    public async Task SendChangesetBulk(Model.Changeset request, long projectId, CancellationToken cancellationToken)
    {
      var endpoint = $"/v1/projects/{projectId}/assets/changesets";
      var requestBody = string.Empty;
      try
      {
       
        var changeset = ChangesetRequestConverter.Convert(request);
        requestBody = AlmetiaJsonSerializer.Serialize(changeset);
      }
      catch (Exception e)
      {
        var message = $"Failed to convert changeset to Json. Url: {endpoint}.";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw;
      }   
      await SendChangesetBulk(request.ChangesetId, requestBody, projectId, cancellationToken);
    }

    /// <summary>
    /// Posts an already serialized changeset, so callers can resend a body, for example one read
    /// back from a stored failed request file.
    /// </summary>
    public async Task SendChangesetBulk(Guid changesetId, string jsonString, long projectId,
       CancellationToken cancellationToken)
    {

      var endpoint = $"/v1/projects/{projectId}/assets/changesets";

      try
      {
        
        var response = await PostJsonHttp(endpoint, jsonString, cancellationToken);
        logger.LogInformation("Changeset {Id} is sent. Status: {StatusCode} Url: {Url}", changesetId,
          response.StatusCode, endpoint);
        PluginEvents.NotifySentChangeset(changesetId);
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to send changeset {changesetId}. Url: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        // The body is saved to the temp folder before the failure event and the rethrow;
        // StoreFailedRequest never throws, so the original exception still reaches the caller.
        StoreFailedRequest(jsonString, changesetId);
        PluginEvents.NotifyFailureHttpSent(message);
        throw;
      }
    }

    public async Task<Project> GetProject(string projectName, CancellationToken cancellationToken)
    {
      // The name is sent as a server-side filter; the first match is returned, or null when there
      // is none.
      var result = await GetProjects(cancellationToken, projectName);
      return result.FirstOrDefault();
    }

    public async Task<Project> GetProject(long projectId, CancellationToken cancellationToken)
    {
      var response = await GetHttp($"/v1/projects/{projectId}", cancellationToken);
      var stringResponse = await ParseResponse(response);
      return ProjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<Json.Project>(stringResponse));
    }

    public Task<IEnumerable<Project>> ListProjects(CancellationToken cancellationToken)
    {
      return GetProjects(cancellationToken);
    }

    public Task<IEnumerable<Board>> ListBoards(long projectId, CancellationToken cancellationToken)
    {
      return GetBoards(projectId, cancellationToken);
    }

    /// <summary>
    /// Returns false only for HttpRequestException, which includes non-success statuses; other
    /// exceptions, such as auth failures, still propagate.
    /// </summary>
    public async Task<bool> DeleteProject(long projectId, CancellationToken cancellationToken)
    {
      var result = false;
      try
      {
       
        await DeleteHttp($"/v1/projects/{projectId}", cancellationToken);
        result = true;
      }
      catch (HttpRequestException e)
      {
        logger.LogError(e, "{MethodName}: Connection failed.", nameof(DeleteProject));
      }

      return result;
    }

    /// <summary>
    /// Returns null on a null conversion result, on HttpRequestException or on AuthException,
    /// logging each case; any other exception propagates.
    /// </summary>
    public async Task<Project> CreateProject(string projectName,
      Guid? organizationId, Guid? defaultBoardId, CancellationToken cancellationToken)
    {
      try
      {
        var result = await CreateProjectRequest(projectName, organizationId, defaultBoardId, cancellationToken);
        if (result != null)
        {
          return result;
        }

        logger.LogError("Failed to create project with the name: {ProjectName}.", projectName);
      }
      catch (HttpRequestException e)
      {
        logger.LogError(e, "{MethodName}: Connection failed.", nameof(CreateProject));
      }
      catch (AuthException e)
      {
        logger.LogError(e, "{MethodName}: Token authentication failed.", nameof(CreateProject));
      }

      return null;
    }

    /// <summary>
    /// HTTP failures are logged, reported through PluginEvents and turned into a null result.
    /// </summary>
    public async Task<Board> CreateBoard(string boardName, long projectId, CancellationToken cancellationToken)
    {
      try
      {
        return await CreateBoardRequest(boardName, projectId, cancellationToken);
      }
      catch (HttpRequestException e)
      {
        var message = "Failed to create new board.";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
      }

      return null;
    }

    public async Task<IEnumerable<StaticAsset>> GetStaticAssets(long projectId, CancellationToken cancellationToken)
    {
      var assets = await GetAssets(projectId, Enumerable.Repeat(Model.AlmetiaObjectType.StaticAsset, 1),
        cancellationToken);
      // Cast runs lazily, so an element that is not a StaticAsset throws InvalidCastException only
      // when the result is enumerated.
      return assets.Cast<StaticAsset>();
    }

    public async Task<IEnumerable<ThreeDModelDynamicAsset>> GetThreeDModelDynamicAssets(long projectId,
      CancellationToken cancellationToken)
    {
      var assets = await GetAssets(projectId,
        Enumerable.Repeat(Model.AlmetiaObjectType.ThreeDModelDynamicAsset, 1), cancellationToken);
      return assets.Cast<ThreeDModelDynamicAsset>();
    }

    public async Task<IEnumerable<IAlmetiaObject>> GetAssets(long projectId,
      IEnumerable<Model.AlmetiaObjectType> types,
      CancellationToken cancellationToken)
    {
      // Each type is sent as its numeric value under a repeated object_types key, so two types
      // give two object_types pairs in the query.
      var queryParameters = types.Select(t => new KeyValuePair<string, string>(ObjectTypesField, ((uint) t).ToString()));
      var response =
        await GetHttp($"/v1/projects/{projectId}/assets", cancellationToken, queryParameters);

      var stringResponse = await ParseResponse(response);

      return AlmetiaJsonSerializer.Deserialize<Json.IAlmetiaObject[]>(stringResponse)
        .Select(d => PluginAlmetiaObjectConverter.ConvertFromJson(d));
    }

    public async Task<IEnumerable<IAlmetiaObject>> GetContainerAssets(long projectId, CancellationToken cancellationToken)
    {
      try
      {
        return await GetAssets(projectId, ContainerAssetsTypes, cancellationToken);
      }
      catch (Exception e)
      {
        logger.LogError(e, "Failed to get container assets.");
        throw;
      }
    }

    public async Task<IAlmetiaObject> GetAsset(long projectId, Guid assetId, CancellationToken cancellationToken)
    {
      var response = await GetHttp($"/v1/projects/{projectId}/assets/{assetId}", cancellationToken);

      // A 204 response means the asset does not exist and maps to null before any parsing happens.
      if (response.StatusCode == HttpStatusCode.NoContent)
      {
        return null;
      }

      var stringResponse = await ParseResponse(response);
      return PluginAlmetiaObjectConverter.ConvertFromJson(AlmetiaJsonSerializer.Deserialize<Json.IAlmetiaObject>(stringResponse));
    }

    public async Task<string> GetSignedResourceUrl(string resourceKey, CancellationToken cancellationToken)
    {
      var response = await GetHttp($"/v1/resources/{resourceKey}", cancellationToken);
      var stringResponse = await ParseResponse(response);
      var result = AlmetiaJsonSerializer.Deserialize<Json.Representation>(stringResponse);
      // Falls back to an empty string when the body deserializes to null or has no signed URI.
      return result?.SignedUri ?? string.Empty;
    }


    public async Task<RepresentationBulkResponse> CreateRepresentations(long projectId,IEnumerable<MimeType> mimeTypes, CancellationToken cancellationToken)
    {
      // Builds one request per mime type in input order; with types [A, B] the array holds A's
      // mime string at index 0 and B's at index 1.
      var representations = new RepresentationRequest[mimeTypes.Count()];
      for (var i = 0; i < representations.Length; i++)
      {
        representations[i] = new RepresentationRequest()
        {
          MimeType = mimeTypes.Skip(i).First().ToMimeString()

        };        
      }

      var request = new RepresentationBulkRequest()
      {
        Data = representations
      };

      var response = AlmetiaJsonSerializer.Serialize(request);

      var output = await PostJsonHttp($"/v1/projects/{projectId}/representations/bulk", response,
        cancellationToken);
      var representationResult = await ParseResponse(output);

      return AlmetiaJsonSerializer.Deserialize<RepresentationBulkResponse>(representationResult);
      
  
    }

    /// <summary>
    /// put chooses PUT over POST on the same endpoint; HTTP failures are reported and rethrown
    /// wrapped in PublishMetadataHttpException.
    /// </summary>
    public async Task SendMetadata(long projectId, Guid metadataId,
      ZalsavexMetadataRequest zalsavexMetadataRequest, bool put, CancellationToken cancellationToken)
    {
      var endpoint = $"/v1/projects/{projectId}/metadata/{metadataId}";
      try
      {
        var requestBody = AlmetiaJsonSerializer.Serialize(zalsavexMetadataRequest);

        var response = put
          ? await PutJsonHttp(endpoint, requestBody, cancellationToken)
          : await PostJsonHttp(endpoint, requestBody, cancellationToken);
        logger.LogInformation("Send metadata: {StatusCode} Url: {Url}", response.StatusCode, endpoint);
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to send metadata. Url: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw new PublishMetadataHttpException(e.Message, e);
      }
    }

    public async Task<PluginMetadata> GetMetadata(long projectId, Guid metadataId, CancellationToken cancellationToken)
    {
      var endpoint = $"/v1/projects/{projectId}/metadata/{metadataId}";
      try
      {
        var response =
          await GetHttp(endpoint, cancellationToken);
        logger.LogInformation("Get metadata: {StatusCode} Url: {Url}", response.StatusCode, endpoint);
        // A 204 response means no metadata is stored for this id and maps to null.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
          return null;
        }

        var stringResponse = await ParseResponse(response);
        // The server replies with the same wrapper that SendMetadata posts, and only its Data part
        // is returned.
        return AlmetiaJsonSerializer.Deserialize<ZalsavexMetadataRequest>(stringResponse).Data;
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to get metadata. Url: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw new GetMetadataHttpException(e.Message, e);
      }
    }

    /// <summary>
    /// Settings are wrapped in a UserSettingsRequest and always sent with PUT; HTTP failures are
    /// rethrown as PublishUserSettingsException.
    /// </summary>
    public async Task SendUserSettings(UserSettings settings, CancellationToken cancellationToken)
    {
      var endpoint = $"/v1/user/settings";
      try
      {
        var requestBody = AlmetiaJsonSerializer.Serialize(new UserSettingsRequest{PropertyBlob = settings});

        var response = await PutJsonHttp(endpoint, requestBody, cancellationToken);
        logger.LogInformation("Send user settings: {StatusCode} Url: {Url}", response.StatusCode, endpoint);
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to user settings. Url: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw new PublishUserSettingsException(e.Message, e);
      }
    }

    public async Task<UserSettings> GetUserSettings(CancellationToken cancellationToken)
    {
      var endpoint = "/v1/user/settings";
      try
      {
        var response =
          await GetHttp(endpoint, cancellationToken);
        logger.LogInformation("Get user settings: {StatusCode} Url: {Url}", response.StatusCode, endpoint);
        // A 204 response means the user has no stored settings and maps to null.
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
          return null;
        }

        var stringResponse = await ParseResponse(response);
        return AlmetiaJsonSerializer.Deserialize<UserSettingsRequest>(stringResponse).PropertyBlob;
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to get user settings. Url: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        PluginEvents.NotifyFailureHttpSent(message);
        throw new GetUserSettingsHttpException(e.Message, e);
      }
    }

    public async Task<User> GetUser(CancellationToken cancellationToken)
    {
      // Returns the user that the current bearer token identifies, since the path carries no id.
      var response = await GetHttp("/v1/user", cancellationToken);
      var stringResponse = await ParseResponse(response);
      var json = AlmetiaJsonSerializer.Deserialize<Almetia.UserManagement.Common.Serialization.Json.Model.User>(stringResponse);
      return UserConverter.Convert(json);
    }

    public async Task<IEnumerable<Organization>> GetOrganizations(Guid userId, CancellationToken cancellationToken)
    {
      // The user id is placed in the organizations path, and the body is deserialized straight
      // into plugin Organization models with no converter.
      var response =
          await GetHttp(
              $"/v1/organizations/{userId}/organizations",
              cancellationToken);
      
          
          
          
      var stringResponse = await ParseResponse(response);
      var result = AlmetiaJsonSerializer.Deserialize<List<Organization>>(stringResponse);
      return result;
    }

    public async Task<IEnumerable<Project>> GetOrganizationProjects(Guid organizationId,
      CancellationToken cancellationToken)
    {
      // Only projects on which the caller holds PROJECT:EDIT permission are requested.
      var queryParameters = new Dictionary<string, string>
      {
        [PermissionField] = "PROJECT:EDIT"
      };

      var response =
        await GetHttp(
          $"/v1/organizations/{organizationId}/projects",
          cancellationToken,
          queryParameters);

      var stringResponse = await ParseResponse(response);
      return AlmetiaJsonSerializer.Deserialize<List<Json.Project>>(stringResponse).Select(p => ProjectConverter.Convert(p));
    }
    
    public async Task<IEnumerable<User>> GetOrganizationUsers(Guid organizationId,
      CancellationToken cancellationToken)
    {
      

      var response =
        await GetHttp(
          $"/v1/organizations/{organizationId}/user",
          cancellationToken);
      

      var stringResponse = await ParseResponse(response);
      return AlmetiaJsonSerializer.Deserialize<List<Almetia.UserManagement.Common.Serialization.Json.Model.User>>(stringResponse).Select(u => UserConverter.Convert(u));
    }

    public async Task<IDictionary<string, bool>> GetAuthorizeUserProjectsCheck(Guid userId, long projectId,
      IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
      
      
      // Each permission becomes its own permission query pair, so two permissions give
      // permission=a&permission=b.
      var queryParameters = permissions.Select(x=>new KeyValuePair<string, string>(PermissionField,x));
      

      var response =
        await GetHttp(
          $"/v1/authorize/user/{userId}/projects/{projectId}/check",
          cancellationToken,
          queryParameters);

      var stringResponse = await ParseResponse(response);
      // Returns the JSON object exactly as deserialized into a string-to-bool map.
      return AlmetiaJsonSerializer.Deserialize<IDictionary<string, bool>>(stringResponse);
    }

    public async Task<IDictionary<string, bool>> GetAuthorizeUserOrganizationCheck(Guid userId, Guid organizationId,
      IEnumerable<string> permissions, CancellationToken cancellationToken)
    {
      
      
      var queryParameters = permissions.Select(x=>new KeyValuePair<string, string>(PermissionField,x));

      var response =
        await GetHttp(
          $"/v1/authorize/user/{userId}/organization/{organizationId}/check",
          cancellationToken,
          queryParameters);

      var stringResponse = await ParseResponse(response);
      return AlmetiaJsonSerializer.Deserialize<IDictionary<string, bool>>(stringResponse);
    }

    /// <summary>
    /// The role travels as its integer value in the path, and the body is an empty string; a
    /// non-success status throws from EnsureSuccessStatusCode, and the response is otherwise
    /// unused.
    /// </summary>
    public async Task AddUserToProject(Guid userId, long projectId, ProjectRole role, CancellationToken cancellationToken)
    { 
      var response =
        await PostJsonHttp(
          $"/v1/projects/{projectId}/user/{userId}/role/{(int)role}",
          string.Empty,
          cancellationToken);
    }
    
    #region NonInterfaceMethods

    private void StoreFailedRequest(string jsonString, Guid guid)
    {
      // A null or empty temp folder turns storage off.
      if (string.IsNullOrEmpty(tempFolder))
      {
        return;
      }

      // The changeset id makes the file name, so storing the same id again overwrites the earlier
      // file.
      var file = $"failedRequest_{guid}.json";
      var path = Path.Combine(tempFolder, file);
      try
      {
        File.WriteAllText(path, jsonString);
        logger.LogInformation("Failed request is stored to {Path}", path);
      }
      catch (Exception e)
      {
        // Write errors are only logged, so storage never hides the request failure that triggered
        // it.
        logger.LogError(e, "Failed to store json body in {Path}.", path);
      }
    }

    /// <summary>
    /// Appends the form-encoded pairs after a '?', escaping reserved characters and keeping
    /// repeated keys; a non-null but empty set still adds a bare '?'.
    /// </summary>
    private static async Task<string> BuildUrlWithQuery(string url,
      IEnumerable<KeyValuePair<string, string>> queryParameters)
    {
      if (queryParameters != null)
      {
        var content = new FormUrlEncodedContent(queryParameters);
        // For the single pair permission=PROJECT:EDIT this gives url?permission=PROJECT%3AEDIT.
        url = url + "?" + await content.ReadAsStringAsync();
      }

      return url;
    }

    public async Task SendChangesetsArtifacts(IEnumerable<Model.Artifact> artifacts, Guid changesetId, long projectId, CancellationToken cancellationToken)
    {
      string endpoint = $"/v1/projects/{projectId}/changesets/{changesetId}/artifacts";

      // Each artifact becomes one create request; an artifact with no Data sends a null data
      // element.
      Json.ArtifactCreateRequests request = new()
      {
        Data = artifacts.Select(a => new Json.ArtifactCreateRequest
        {
          ArtifactType = a.ArtifactType,
          ObjectId = a.ObjectId,
          Data = a.Data?.RootElement
        })
      };
      var requestBody = string.Empty;
      // Unlike the changeset senders, artifact failures are only logged and rethrown, with no
      // PluginEvents notification and no stored body.
      try
      {
        requestBody = AlmetiaJsonSerializer.Serialize(request);
      }
      catch (Exception e)
      {
        var message = $"Failed to convert artifact to JSON. Endpoint: {endpoint}.";
        logger.LogError(e, "{ErrorMessage}", message);
        throw;
      }

      try
      {
        var response = await PostJsonHttp(endpoint, requestBody, cancellationToken);
      }
      catch (HttpRequestException e)
      {
        var message = $"Failed to send artifact. Endpoint: {endpoint}";
        logger.LogError(e, "{ErrorMessage}", message);
        throw;
      }
    }

    /// <summary>
    /// The size check runs before CreateRequest, so an oversized body throws without refreshing the
    /// token or touching the network.
    /// </summary>
    private async Task<HttpResponseMessage> PutJsonHttp(string url, string jsonBody,
      CancellationToken cancellationToken)
    {
      ThrowIfLargeThanRequestLimit(jsonBody);
      var request = await CreateRequest(url, jsonBody, HttpMethod.Put, cancellationToken);
      var responseMessage = await httpClient.SendAsync(request, cancellationToken);

      return await EnsureSuccessStatusCode(responseMessage);
    }

    /// <summary>
    /// Same order as PutJsonHttp, plus optional query pairs appended to the URL before the request
    /// is created.
    /// </summary>
    private async Task<HttpResponseMessage> PostJsonHttp(string url, string jsonBody,
      CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>> queryParameters = null)
    {
      ThrowIfLargeThanRequestLimit(jsonBody);
      url = await BuildUrlWithQuery(url, queryParameters);
      var request = await CreateRequest(url, jsonBody, HttpMethod.Post, cancellationToken);
      var responseMessage = await httpClient.SendAsync(request, cancellationToken);
      return await EnsureSuccessStatusCode(responseMessage);
    }

    private async Task<HttpResponseMessage> DeleteHttp(string url, CancellationToken cancellationToken)
    {
      // A null body makes CreateRequest attach no content.
      var request = await CreateRequest(url, null, HttpMethod.Delete, cancellationToken);
      var responseMessage = await httpClient.SendAsync(request, cancellationToken);
      return await EnsureSuccessStatusCode(responseMessage);
    }

    private async Task<HttpResponseMessage> GetHttp(string url, CancellationToken cancellationToken,
      IEnumerable<KeyValuePair<string, string>> queryParameters = null)
    {
      url = await BuildUrlWithQuery(url, queryParameters);
      var request = await CreateRequest(url, null, HttpMethod.Get, cancellationToken);
      // Sets the Accept-Encoding header on each GET; only a client built with automatic GZip
      // decompression, as GetHttpClient makes, hands ParseResponse the plain text.
      request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(acceptEncodingGZip));
      var responseMessage = await httpClient.SendAsync(request, cancellationToken);
      return await EnsureSuccessStatusCode(responseMessage);
    }

    /// <summary>
    /// Measures the uncompressed UTF-8 size, not the size after GZip; a body of exactly 500,000,000
    /// bytes already throws, because the check is &gt;=.
    /// </summary>
    private static void ThrowIfLargeThanRequestLimit(string jsonBody)
    {
      const int maxRequestSize = 500000000;
      var byteCount = Encoding.UTF8.GetByteCount(jsonBody);
      if (byteCount >= maxRequestSize)
      {
        var message = $"Request payload exceed limit {maxRequestSize:N0} bytes, current size is {byteCount} bytes.";
        throw new RequestSizeLimitException(message);
      }
    }

    /// <summary>
    /// Every non-success status becomes an HttpRequestException carrying the numeric code and
    /// reason phrase, which is why callers that catch HttpRequestException also handle 4xx and 5xx
    /// replies.
    /// </summary>
    private async Task<HttpResponseMessage> EnsureSuccessStatusCode(HttpResponseMessage response)
    {
      if (response.IsSuccessStatusCode)
      {
        return response;
      }

      if (response.Content != null)
      {
        // The content is disposed once it has been read for logging, since the exception thrown
        // afterwards does not carry the response.
        using (response.Content)
        {
          // Try read ProblemDetails before throwing
          try
          {
            // Problem details are only logged; a body that is not valid problem JSON is ignored so
            // the HttpRequestException below is still the one thrown.
            HttpApiProblemDetails problemDetails
              = AlmetiaJsonSerializer.Deserialize<HttpApiProblemDetails>(
                await ParseResponse(response, ProblemJsonContent));

            logger.LogError("HTTP response problem details: {ProblemDetails}.", problemDetails);
          }
          catch
          {
            // ignore
          }
        }
      }

      throw new HttpRequestException(
        $"HTTP Response status code does not indicate success: {(int) response.StatusCode} {response.ReasonPhrase}.");
    }

    private async Task<HttpRequestMessage> CreateRequest(string url, string jsonBody, HttpMethod method,
      CancellationToken cancellationToken)
    {
      if (enforceAuth)
      {
        // The token is refreshed before the credentials are read below, so the Authorization
        // header carries the refreshed token.
        await authFlow.CheckAndRefreshAuthToken(cancellationToken).ConfigureAwait(false);
        
      }
      // The path is joined to the current configured endpoint by plain string concatenation, and
      // the value is read on every request, so configuration changes take effect on the next call.
      var request = new HttpRequestMessage(method, coreOptionsMonitor.CurrentValue.ApiEndpoint + url);

      if (jsonBody != null)
      {
        // Any non-null body, even an empty string, is wrapped as JSON content with the GZip
        // encoding format.
        request.Content = new CompressedContent(new StringContent(jsonBody, Encoding.UTF8, JsonContent),
          HttpContentEncodingFormat.GZip);
      }

      if (enforceAuth)
      {
        request.Headers.Authorization =
          new AuthenticationHeaderValue("Bearer", userCredentialsProvider.GetUserCredentials().AccessToken);
      }
      // The source system is sent as its byte value and the assembly version as text on every
      // request, authenticated or not.
      request.Headers.Add(ClientAppHeader, ((byte)sourceSystem).ToString());
      request.Headers.Add(ClientAppVersion, this.sourceVersion.ToString());

      return request;
    }

    private static async Task<string> ParseResponse(HttpResponseMessage response,
      string expectedContentType = JsonContent)
    {
      // Reads the whole body into one string; this also runs on error responses when
      // EnsureSuccessStatusCode logs problem details.
      var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
      using var reader = new StreamReader(contentStream);

      return await reader.ReadToEndAsync().ConfigureAwait(false);
    }

    private async Task<IEnumerable<Project>> GetProjects(CancellationToken cancellationToken,
      string projectName = null)
    {
      var queryParameters = new Dictionary<string, string>
      {
        [PermissionField] = "PROJECT:EDIT"
      };
      // The name filter is added only when given, so the list call sends permission=PROJECT%3AEDIT
      // alone, and a lookup for Demo also sends name=Demo.
      if (projectName != null)
      {
        queryParameters.Add("name", projectName);
      }

      var response =
        await GetHttp("/v1/projects", cancellationToken, queryParameters);
      var stringResponse = await ParseResponse(response);
      var result = AlmetiaJsonSerializer.Deserialize<List<Json.Project>>(stringResponse);
      return result.Select(p => ProjectConverter.Convert(p));
    }

    private async Task<IEnumerable<Board>> GetBoards(long projectId, CancellationToken cancellationToken)
    {
      var response =
        await GetHttp($"/v1/projects/{projectId}/boards", cancellationToken);
      var stringResponse = await ParseResponse(response);
      // Converts each board through the generic object converter; an element that is not a Board
      // becomes null.
      var result = AlmetiaJsonSerializer.Deserialize<Json.Board[]>(stringResponse).Select(b =>
        PluginAlmetiaObjectConverter.ConvertFromJson(b) as Board);
      return result;
    }

    private async Task<Project> CreateProjectRequest(string projectName, Guid? organizationId, Guid? defaultBoardId,
      CancellationToken cancellationToken)
    {
      var payload = new Json.ProjectCreateRequest
      {
        ProjectName = projectName,
        OrganizationId = organizationId,
        DefaultBoardId = defaultBoardId,
      };

      // The organization id is also sent in the query; when it is null the value is an empty
      // string.
      var queryParameters = new Dictionary<string, string>
      {
        [OrganizationIdField] = organizationId.ToString()
      };
      var projectCreateRequest = ProjectRequestConverter.Convert(payload);
      var json = AlmetiaJsonSerializer.Serialize(projectCreateRequest);
      // The display name is read before the POST and put in CreatedBy of the returned project,
      // falling back to an empty string.
      var userName = userCredentialsProvider.GetUserCredentials()?.UserDisplayName ?? string.Empty;
      var responseMessage =
        await PostJsonHttp("/v1/projects", json, cancellationToken, queryParameters);
      var stringResponse = await ParseResponse(responseMessage, JsonContent);
      var result = ProjectConverter.Convert(AlmetiaJsonSerializer.Deserialize<Json.Project>(stringResponse));
      result.CreatedBy = userName;
      return result;
    }

    private async Task<Board> CreateBoardRequest(string boardName, long projectId,
      CancellationToken cancellationToken)
    {
      // The board's object id is generated on the client and sent with the name, so the returned
      // Board uses the same id.
      var payload = new
      {
        name = boardName,
        almetiaObjectId = Guid.NewGuid()
      };
      var json = AlmetiaJsonSerializer.Serialize(payload);
      var userInfo = userCredentialsProvider.GetUserCredentials();
      var responseMessage =
        await PostJsonHttp($"/v1/projects/{projectId}/boards", json, cancellationToken);

  
      // The Board is built locally from the payload and the current credentials rather than from
      // the response body, with an empty user id and a fallback display name when credentials are
      // missing.
      return responseMessage.IsSuccessStatusCode
        ? new Board
        {
          Name = payload.name,
          ObjectId = payload.almetiaObjectId,
          CreatedByUser = new User(Guid.Empty, userInfo?.Email ?? string.Empty)
            {CustomDisplayName = userInfo?.UserDisplayName ?? "(Zalsavex) Unknown Author"}
        }
        : null;
    }
    #endregion
  }
}
