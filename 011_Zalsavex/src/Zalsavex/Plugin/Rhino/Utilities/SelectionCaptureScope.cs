/*
 * Clears the document selection in a view, with the automatic gumball turned off, and restores
 * both when disposed. This lets code in a using block run with nothing selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.ApplicationSettings;
using Rhino.Display;

namespace Zalsavex.Plugin.Rhino.Utilities;

/// <summary>
/// Captures selected objects before comment editor interaction and restores selection after completion.
/// </summary>
public sealed class SelectionCaptureScope : IDisposable
{
  private readonly RhinoView view;
  private readonly List<Guid> selectedIds = new();
  private readonly bool previousAutoGumballEnabled;
  private bool disposed;

  /// <summary>
  /// With no document, or nothing selected, the constructor changes nothing, and Dispose then
  /// leaves the selection and the gumball setting alone.
  /// </summary>
  public SelectionCaptureScope(RhinoView view)
  {
    this.view = view;

    var doc = this.view.Document;

    if (doc is null)
    {
      return;
    }

    selectedIds.AddRange(doc.Objects.GetSelectedObjects(includeLights: true, includeGrips: true).Select(o => o.Id));

    if (selectedIds.Count == 0)
    {
      return;
    }

    previousAutoGumballEnabled = ModelAidSettings.AutoGumballEnabled;
    ModelAidSettings.AutoGumballEnabled = false;
    doc.Objects.UnselectAll();

    view.Redraw();
  }

  public void Dispose()
  {
    if (disposed)
    {
      return;
    }

    // Set before the null checks, so later calls return early even when there was nothing to
    // restore.
    disposed = true;

    var doc = view.Document;

    if (doc is null || selectedIds.Count == 0)
    {
      return;
    }

    doc.Objects.Select(selectedIds);
    ModelAidSettings.AutoGumballEnabled = previousAutoGumballEnabled;

    view.Redraw();
  }
}
