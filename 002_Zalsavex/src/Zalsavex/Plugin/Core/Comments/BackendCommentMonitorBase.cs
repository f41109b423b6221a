/*
 * Keeps the plugin's comment repository in step with comments from the backend. It listens to
 * three static PluginEvents and turns each update or deletion into a create, modify or delete call
 * on the comment scheduler. Handlers are attached in the constructor and detached in Dispose, and
 * each handler returns early while IsPaused is true, which is its starting value. Comments whose
 * target is a Point are treated as root comments; comments whose target is an AlmetiaReference are
 * replies, linked to their root by the reference's ObjectId. Subclasses decide which comments are
 * unsupported and how the replies of a single comment are fetched.
 */
namespace Zalsavex.Plugin.Core.Comments;
#nullable enable
public abstract class BackendCommentMonitorBase<TKey> : IDisposable
{
  #region Fields

  protected readonly ILogger logger;
  protected readonly ITransport transport;
  private readonly CommentRepositoryBase<TKey> commentsRepository;
  private readonly ICommentOperationScheduler scheduler;

  #endregion

  #region Properties

  /// <summary>
  /// Starts as true, so events raised before a caller unpauses the monitor are dropped, not queued.
  /// </summary>
  public bool IsPaused { get; set; } = true;

  #endregion

  #region Constructors

  protected BackendCommentMonitorBase(CommentRepositoryBase<TKey> commentsRepository,
    ICommentOperationScheduler scheduler, ITransport transport, ILogger logger)
  {
    commentsRepository.ThrowIfNull(nameof(commentsRepository));
    scheduler.ThrowIfNull(nameof(scheduler));
    transport.ThrowIfNull(nameof(transport));
    logger.ThrowIfNull(nameof(logger));

    this.commentsRepository = commentsRepository;
    this.scheduler = scheduler;
    this.transport = transport;
    this.logger = logger;

    // Subscribing here ties the instance to the static events, which keep it reachable and its
    // handlers running until Dispose detaches them.
    SubscribeEvents();
  }

  #endregion

  #region Public Functions

  public void Dispose()
  {
    UnsubscribeEvents();

    GC.SuppressFinalize(this);
  }

  /// <summary>
  /// Conditional("DEBUG") removes calls to these helpers from builds without DEBUG defined; calling
  /// SubscribeEventsTest while already subscribed adds a second registration of each handler, so
  /// every event would then be handled twice.
  /// </summary>
  [Conditional("DEBUG")]
  public void SubscribeEventsTest()
  {
    SubscribeEvents();
  }

  [Conditional("DEBUG")]
  public void UnsubscribeEventsTest()
  {
    UnsubscribeEvents();
  }

  public async Task RequestAlmetiaCommentsFromBackend(long projectId, IEnumerable<Guid> assetIds,
    CancellationToken cancellationToken)
  {
    try
    {
      // One GetAssetComments call per asset id runs concurrently; if any of them fails, WhenAll
      // throws and the catch below logs it, so no comments are published for any asset.
      IEnumerable<AlmetiaComment>[] comments = await Task.WhenAll(
        assetIds.Select(i => transport.GetAssetComments(projectId, i, cancellationToken)));

      // Results that arrive after cancellation are discarded instead of published.
      if (cancellationToken.IsCancellationRequested)
      {
        return;
      }

      // This raises OnAlmetiaCommentsUpdated, which this same instance handles when it is not
      // paused.
      PluginEvents.NotifyCommentsUpdated(comments.SelectMany(c => c).ToList());
    }
    catch (OperationCanceledException e)
    {
      logger.LogDebug(e, "Requesting Almetia comments from Hive was cancelled.");
    }
    catch (Exception e)
    {
      // Errors are logged and swallowed, so callers awaiting this method never see a failure.
      logger.LogError(e, "Encountered error GetAssetComments.");
    }
  }

  #endregion

  #region Private Functions

  /// <summary>
  ///   A GetAssetComments event just happened and we hold the comments for that asset.
  /// </summary>
  private void OnAlmetiaCommentsUpdated(IEnumerable<AlmetiaComment> comments)
  {
    if (IsPaused)
    {
      return;
    }

    logger.LogDebug("Comments updated, got {Count} comments.", comments.Count());

    // Process only comments with a Point target, since their replies are AlmetiaComments too.
    IEnumerable<AlmetiaComment> rootComments = comments.Where(c => c.Target is Point);

    foreach (AlmetiaComment rootComment in rootComments)
    {
      // Replies are matched to a root by the reference's ObjectId, so replies whose root is not in
      // the same batch are ignored here; the input is walked once per root, for example three
      // times for three roots.
      List<AlmetiaComment> replies = comments.Where(
          r => r.Target is AlmetiaReference reference && reference.ObjectId == rootComment.ObjectId)
        .ToList();

      // Passing false lets the backend's replies replace the ones already held for an existing
      // comment.
      ProcessCommentUpdate(rootComment, replies, false);
    }
  }

  /// <summary>
  ///   The AlmetiaComment was manually updated somewhere within Hive.
  /// </summary>
  private async void OnAlmetiaCommentUpdated(AlmetiaComment comment)
  {
    if (IsPaused)
    {
      return;
    }

    logger.LogDebug("Comment update, got \"{Id}\" \"{Content}\" by \"{Author}\".",
      comment.ObjectId, comment.Content, (comment.ModifiedByUser ?? comment.CreatedByUser)?.DisplayName);

    switch (comment.Target)
    {
      case Point:
        // The method is async void, so this try block is the only place where errors from the
        // awaited fetch can be handled; no caller can observe them.
        try
        {
          // The fetched replies only matter when the comment is new, because for an existing
          // comment ProcessCommentUpdate is told to keep the replies it already holds.
          IEnumerable<AlmetiaComment> replies = await GetCommentRepliesAsync(comment);
          ProcessCommentUpdate(comment, replies.ToList(), true);
        }
        catch (OperationCanceledException e)
        {
          logger.LogDebug(e, "Requesting comment replies was cancelled.");
        }
        catch (Exception e)
        {
          logger.LogError(e, "Encountered error GetCommentRepliesAsync.");
        }
        break;
      case AlmetiaReference reference:
        ProcessReplyUpdate(comment, reference);
        break;
      default:
        logger.LogError("Unknown comment target, type is {Type}.", comment.Target?.GetType());
        break;
    }
  }

  private void OnObjectDeleted(AlmetiaDeletedObject almetiaDeletedObject)
  {
    // Deletions of other object types, and all deletions while paused, are ignored.
    if (almetiaDeletedObject.DeletedAlmetiaObjectType != (uint)AlmetiaObjectType.Comment || IsPaused)
    {
      return;
    }

    Guid objectId = almetiaDeletedObject.ObjectId;

    // Find the comment in the repository by objectId
    AlmetiaComment? comment = commentsRepository.AlmetiaComments.FirstOrDefault(c => c.ObjectId == objectId);

    if (comment is null)
    {
      return;
    }

    switch (comment.Target)
    {
      case Point:
        PluginComment? pluginComment = commentsRepository.Find(comment);

        if (pluginComment is not null)
        {
          scheduler.DeleteComment(pluginComment);
        }
        break;
      case AlmetiaReference reference:
        // For a reply, the repository is searched by the referenced root's id, and the reply is
        // removed from that root.
        PluginComment? commentToUpdate = commentsRepository.Find(reference.ObjectId);

        if (commentToUpdate is not null)
        {
          scheduler.DeleteReply(commentToUpdate, comment);
        }
        break;
      default:
        logger.LogError("Unknown comment target, type is {Type}.", comment.Target?.GetType());
        break;
    }
  }

  private void ProcessCommentUpdate(AlmetiaComment almetiaComment, List<AlmetiaComment> replies, bool useExistingReplies)
  {
    // There are four outcomes: a held and unsupported comment is deleted, a held comment is
    // modified, a new and unsupported one is skipped, and a new one is created with the given
    // replies.
    PluginComment? pluginComment = commentsRepository.Find(almetiaComment);

    if (pluginComment is not null)
    {
      if (IsCommentNotSupported(almetiaComment))
      {
        scheduler.DeleteComment(pluginComment);

        return;
      }

      // Use existing replies when a comment was changed with Hive Viewer,
      // so the Hive Viewer data doesn't get overwritten.
      if (useExistingReplies)
      {
        replies = pluginComment.Replies.ToList();
      }

      scheduler.ModifyComment(pluginComment, almetiaComment, replies);
    }
    else
    {
      if (IsCommentNotSupported(almetiaComment))
      {
        return;
      }

      scheduler.CreateComment(almetiaComment, replies);
    }
  }

  private void ProcessReplyUpdate(AlmetiaComment reply, AlmetiaReference ar)
  {
    // A reply whose root comment is not in the repository is dropped rather than created on its
    // own.
    PluginComment? comment = commentsRepository.Find(ar.ObjectId);

    if (comment is null)
    {
      return;
    }

    if (IsCommentNotSupported(reply))
    {
      scheduler.DeleteReply(comment, reply);
    }
    else if (comment.Replies.Contains(reply))
    {
      scheduler.ModifyReply(comment, reply);
    }
    else
    {
      scheduler.CreateReply(comment, reply);
    }
  }

  /// <summary>
  /// Returning true makes an existing comment or reply be deleted and a new one be skipped.
  /// </summary>
  protected abstract bool IsCommentNotSupported(AlmetiaComment almetiaComment);

  private void SubscribeEvents()
  {
    PluginEvents.OnAlmetiaCommentsUpdated += OnAlmetiaCommentsUpdated;
    PluginEvents.OnAlmetiaCommentUpdated += OnAlmetiaCommentUpdated;
    PluginEvents.OnObjectDeleted += OnObjectDeleted;
  }

  private void UnsubscribeEvents()
  {
    PluginEvents.OnAlmetiaCommentsUpdated -= OnAlmetiaCommentsUpdated;
    PluginEvents.OnAlmetiaCommentUpdated -= OnAlmetiaCommentUpdated;
    PluginEvents.OnObjectDeleted -= OnObjectDeleted;
  }

  /// <summary>
  /// Called only for Point-target comments that arrive through single-comment updates.
  /// </summary>
  protected abstract Task<IEnumerable<AlmetiaComment>> GetCommentRepliesAsync(AlmetiaComment comment);

  #endregion
}
