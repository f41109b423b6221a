/*
 * Tracks which comment object is the single active selection in the Rhino document and reports
 * changes through callbacks. Selection event handlers only record flags and the candidate comment
 * into a shared State. The idle handler later reads that state once, decides whether the change is
 * an update, a switch or a dismissal, and then resets it. Before the active comment is dropped, a
 * dismiss guard can veto the change. On a veto the previous comment is reselected while selection
 * events are ignored. Dispose must be called to unhook the static Rhino events.
 */
using Zalsavex.Plugin.UI;

namespace Zalsavex.Plugin.Rhino.Comments;

internal class ActiveCommentObserver : IDisposable
{
  /// <summary>
  /// Flags accumulate across all selection events raised before the next idle tick, so one user
  /// action that fires several events is judged as a whole.
  /// </summary>
  private class State
  {
    public bool Select;
    public bool Deselect;
    public bool DeselectAll;
    public CommentRhinoObject? Current;

    public void Reset()
    {
      Select = false;
      Deselect = false;
      DeselectAll = false;
      Current = null;
    }
  }

  public CommentEditorDismissGuard DismissGuard { get; } = new();

  public Action? DismissGuardTriggered { get; set; }

  public Action<CommentRhinoObject?>? Changed { get; set; }

  public Action? Reselected { get; set; }

  public Action<CommentRhinoObject?>? Updated { get; set; }

  /// <summary>
  /// Returns whether to show prompt to the user.
  /// </summary>
  public Func<bool>? GuardOn { get; set; }

  private readonly State state = new();

  /// <summary>
  /// Set only while ShouldDismiss restores the previous selection, so the handlers do not record
  /// that restore as a new user action.
  /// </summary>
  private bool ignoreEvents = false;
  private CommentRhinoObject? active = null;

  public ActiveCommentObserver()
  {
    RhinoApp.Idle += OnIdle;
    RhinoDoc.SelectObjects += OnSelectObjects;
    RhinoDoc.DeselectObjects += OnDeselectObjects;
    RhinoDoc.DeselectAllObjects += OnDeselectAllObjects;
    RhinoDoc.DeleteRhinoObject += OnDeleteRhinoObject;
    RhinoDoc.CloseDocument += OnCloseDocument;
  }

  public void Dispose()
  {
    DismissGuardTriggered = null;
    Changed = null;

    RhinoApp.Idle -= OnIdle;
    RhinoDoc.SelectObjects -= OnSelectObjects;
    RhinoDoc.DeselectObjects -= OnDeselectObjects;
    RhinoDoc.DeselectAllObjects -= OnDeselectAllObjects;
    RhinoDoc.DeleteRhinoObject -= OnDeleteRhinoObject;
    RhinoDoc.CloseDocument -= OnCloseDocument;
  }

  private void OnIdle(object? sender, EventArgs e)
  {
    // only run on selection actions
    if (!state.Select && !state.Deselect && !state.DeselectAll)
      return;

    try
    {
      // if the same object has been updated
      if (state.Current != null && active != null && state.Current.Id == active.Id)
      {
        active = state.Current;
        Updated?.Invoke(active);
        return;
      }

      // With no active comment, any change simply becomes the new active value. Selecting a
      // different single comment without a deselect-all reaches the last branch with Select set,
      // so it switches without asking the guard.
      if (active != null)
      {
        if (!state.DeselectAll && state.Select && state.Current == null)
        {
          // selecting new object - check if should dismiss
          if (!ShouldDismiss()) return;
        }
        else if (state.DeselectAll && state.Select)
        {
          // deselecting then selecting a different object
          {
            // check if should dismiss
            if (!ShouldDismiss()) return;
          }

          Reselected?.Invoke();
        }
        else
        {
          // deselecting existing only
          if (state.Deselect || state.DeselectAll)
          {
            // check if should dismiss
            if (!state.Select && !ShouldDismiss()) return;
          }
        }
      }

      // active is now current
      SetActiveObject(state.Current);
    }
    catch
    {
      // Any exception from the callbacks or the guard clears the active comment instead of leaving
      // it stale.
      SetActiveObject(null);
    }
    finally
    {
      // state finished being processed
      state.Reset();
    }
  }

  private void OnSelectObjects(object? sender, RhinoObjectSelectionEventArgs e)
  {
    if (ignoreEvents) return;

    state.Select = true;

    var objects = e.Document.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();
    state.Current = objects.Count == 1 && objects[0] is CommentRhinoObject ? (CommentRhinoObject?)objects[0] : null;
  }

  private void OnDeselectObjects(object? sender, RhinoObjectSelectionEventArgs e)
  {
    if (ignoreEvents) return;

    state.Deselect = true;

    var objects = e.Document.Objects.GetSelectedObjects(includeLights: false, includeGrips: false).ToList();
    if (objects.Count == 1 && objects[0] is CommentRhinoObject c)
      state.Current = c;
  }

  private void OnDeselectAllObjects(object? sender, RhinoDeselectAllObjectsEventArgs e)
  {
    if (ignoreEvents) return;

    state.DeselectAll = true;
  }

  /// <summary>
  /// Clears the reference without raising Changed or resetting the guard, so listeners learn of it
  /// only at the next idle change.
  /// </summary>
  private void OnDeleteRhinoObject(object? sender, RhinoObjectEventArgs e)
  {
    // remove from tray if deleted
    if (e.TheObject == active)
      active = null;
  }

  private void OnCloseDocument(object? sender, DocumentEventArgs e)
  {
    state.Reset();
    SetActiveObject(null);
  }

  // return false to cancel event
  private bool ShouldDismiss()
  {
    // don't check if turned off
    if (GuardOn?.Invoke() == false)
      return true;

    // A null GuardOn falls through to here, because null == false is false. When the guard
    // refuses, the active comment is reselected only if the selection drifted away from it: it is
    // no longer selected, or something else is selected too.
    if (!DismissGuard.ShouldDismiss())
    {
      DismissGuardTriggered?.Invoke();
      if (active != null)
      {
        if (active.IsSelected(false) == 0 || active.Document.Objects.GetSelectedObjects(false, false).Count() != 1)
        {
          // set ignoreEvents to avoid state cleanup
          ignoreEvents = true;
          try
          {
            active.Document.Objects.UnselectAll();
            active.Select(true);

            // redraw so that lightbox updates
            active.Document.Views.Redraw();
          }
          finally
          {
            ignoreEvents = false;
          }
        }
      }

      return false;
    }

    return true;
  }

  /// <summary>
  /// Resets the guard on every change of active comment, so a veto never carries over to the next
  /// one.
  /// </summary>
  private void SetActiveObject(CommentRhinoObject? newActiveObject)
  {
    active = newActiveObject;
    DismissGuard.Reset();

    Changed?.Invoke(newActiveObject);
  }
}
