/*
 * Results are built only through Success and Failure because the constructor is private, so each
 * result takes one of two consistent shapes.
 */
using System;

namespace Zalsavex.Plugin.Revit.Api;

/// <summary>The outcome of a publish through the automation API.</summary>
public class ZalsavexPublishResult
{
  private ZalsavexPublishResult(bool isSuccess, string? errorMessage, TimeSpan elapsed, bool isCancelled, long projectId, Guid? boardId, Guid assetId)
  {
    IsSuccess = isSuccess;
    ErrorMessage = errorMessage;
    Elapsed = elapsed;
    IsCancelled = isCancelled;
    ProjectId = projectId;
    BoardId = boardId;
    AssetId = assetId;
  }

  public bool IsSuccess { get; }

  public string? ErrorMessage { get; }

  public TimeSpan Elapsed { get; }

  public bool IsCancelled { get; }

  public long ProjectId { get; }

  public Guid? BoardId { get; }

  public Guid AssetId { get; }

  /// <summary>
  /// A success never has an error message and is never marked cancelled.
  /// </summary>
  public static ZalsavexPublishResult Success(TimeSpan elapsed, long projectId, Guid? boardId, Guid assetId) =>
    new(true, null, elapsed, false, projectId, boardId, assetId);

  /// <summary>
  /// A failure always reports project id 0, no board and an empty asset id. A cancelled publish is
  /// a failure with the flag set, so IsCancelled true always comes with IsSuccess false.
  /// </summary>
  public static ZalsavexPublishResult Failure(string errorMessage, TimeSpan elapsed, bool isCancelled = false) =>
    new(false, errorMessage, elapsed, isCancelled, 0, null, Guid.Empty);
}
