using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Revit.Extensions;

/// <summary>
/// Extension helpers over a Revit Document; every public member except GetStableGuidFromPath throws
/// on a null document before touching it.
/// </summary>
internal static class RevitDocumentExtensions
{
    public static IEnumerable<T> GetElementsByPredicate<T>(
        this Document document,
        Func<T, bool>? predicate = default,
        ElementId? viewId = default)
        where T : Element
    {
        document.ThrowIfNull(nameof(document));

        // A view-scoped collector returns only elements visible in that view; without viewId the
        // whole document is searched.
        var items = (viewId is not null ? new FilteredElementCollector(document, viewId) : new FilteredElementCollector(document))
            .OfClass(typeof(T))
            .Cast<T>();

        // Without a predicate the filtered sequence is returned unchanged and stays lazy until
        // enumerated.
        return predicate is null ? items : items.Where(el => predicate(el));
    }

    public static string GetDefaultAssetName(this Document document)
    {
        document.ThrowIfNull(nameof(document));

        return document.Title ?? UIStrings.Untitled;
    }

    /// <summary>
    /// Computes a stable Document.Guid by combining the document's permanent
    /// CreationGUID with an optional app-supplied scope GUID, which acts as a
    /// namespace.
    /// </summary>
    /// <param name="document">The Revit document.</param>
    /// <param name="scopeGuid">
    /// An app-supplied scope GUID used as a namespace.
    /// If Guid.Empty is passed, CreationGUID is returned unchanged.
    /// </param>
    public static Guid GetStableDocumentGuid(this Document document, Guid scopeGuid)
    {
        document.ThrowIfNull(nameof(document));

        // An empty scope means no namespace, so the raw CreationGUID is returned and matches what
        // Revit itself reports.
        if (scopeGuid == Guid.Empty)
        {
            return document.CreationGUID;
        }

        // The 32-byte buffer holds CreationGUID bytes in 0..15 and scope bytes in 16..31; swapping
        // the halves gives a different Guid.
        var buffer = new byte[32];

        var creationGuidBytes = document.CreationGUID.ToByteArray();
        Buffer.BlockCopy(creationGuidBytes, 0, buffer, 0, 16);

        var scopeGuidBytes = scopeGuid.ToByteArray();
        Buffer.BlockCopy(scopeGuidBytes, 0, buffer, 16, 16);

        using var md5 = MD5.Create();
        // MD5 yields exactly 16 bytes, the length the Guid constructor requires.
        return new Guid(md5.ComputeHash(buffer));
    }

    /// <summary>
    /// Computes a deterministic document GUID from the file path rather than
    /// the per-user CreationGUID. This ensures the same model gets the same
    /// GUID regardless of which user opens it.
    ///
    /// Falls back to GetStableDocumentGuid (CreationGUID-based) for unsaved
    /// documents that have no path, e.g. Family Editor.
    /// </summary>
    /// <param name="document">The Revit document.</param>
    /// <param name="scopeGuid">
    /// An app-supplied scope GUID used as a namespace. Same semantics as
    /// GetStableDocumentGuid.
    /// </param>
    public static Guid GetStableDocumentGuidByPath(this Document document, Guid scopeGuid)
    {
        document.ThrowIfNull(nameof(document));

        var path = document.PathName;

        // Family Editor and other unsaved documents have no path.
        // CreationGUID is used as fallback in that case.
        if (string.IsNullOrEmpty(path))
        {
            // The fallback is per-document rather than per-path, so two users opening the same
            // unsaved family may get different values.
            return document.GetStableDocumentGuid(scopeGuid);
        }

        // Use the path as-is and uppercase it for case-insensitive NTFS.
        // Do NOT call Path.GetFullPath here — that resolves drive letters to
        // machine-local mappings.
        return GetStableGuidFromPath(path.ToUpperInvariant(), scopeGuid);
    }

    /// <summary>
    /// Computes a deterministic Guid by hashing the supplied normalised path
    /// string together with an optional scope Guid.
    /// </summary>
    public static Guid GetStableGuidFromPath(string normalizedPath, Guid scopeGuid)
    {
        // The path is hashed first so that its length never affects the buffer; the 16-byte digest
        // always fills the first half.
        using var md5 = MD5.Create();
        var pathBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(normalizedPath));
        if (scopeGuid == Guid.Empty)
        {
            // With no scope the path digest itself becomes the Guid, so the same uppercased path
            // always maps to the same value.
            return new Guid(pathBytes);
        }

        var buffer = new byte[32];
        Buffer.BlockCopy(pathBytes, 0, buffer, 0, 16);
        var scopeGuidBytes = scopeGuid.ToByteArray();
        Buffer.BlockCopy(scopeGuidBytes, 0, buffer, 16, 16);
        // Same layout as GetStableDocumentGuid, but with the path digest in place of CreationGUID.
        return new Guid(md5.ComputeHash(buffer));
    }

    public static string GetPath(this Document document)
    {
        document.ThrowIfNull(nameof(document));

        // A null PathName becomes an empty string, so callers never receive null.
        return !string.IsNullOrEmpty(document.PathName) ? document.PathName : string.Empty;
    }

    /// <summary>
    /// Returns the negated ProjectPosition.Angle from the active project location.
    /// </summary>
    /// <param name="document">The Revit document.</param>
    /// <returns>
    /// The negated ProjectPosition.Angle when an active project location exists.
    /// </returns>
    public static double? GetAngleToTrueNorth(this Document document)
    {
        document.ThrowIfNull(nameof(document));

        // Reading the active location can throw InvalidOperationException, which is reported as
        // null just like a missing location.
        try
        {
            var projectLocation = document.ActiveProjectLocation;
            if (projectLocation is null)
            {
                return null;
            }

            // The position is sampled at the internal origin, so the angle is the project's
            // rotation at that point.
            var projectPosition = projectLocation.GetProjectPosition(XYZ.Zero);
            if (projectPosition is null)
            {
                return null;
            }

            // A NaN or infinite angle is reported as null rather than passed on to rotation math.
            if (double.IsNaN(projectPosition.Angle) || double.IsInfinity(projectPosition.Angle))
            {
                return null;
            }

            // The sign is flipped, so a project rotated by +0.1 rad returns -0.1 rad.
            return -projectPosition.Angle;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    public static SpatialElementBoundaryOptions CreateBoundaryOptions(
        this Document document,
        SpatialElementType spatialElementType,
        bool storeFreeBoundaryFaces = false)
    {
        document.ThrowIfNull(nameof(document));

        var options = new SpatialElementBoundaryOptions
        {
            StoreFreeBoundaryFaces = storeFreeBoundaryFaces
        };

        var settings = AreaVolumeSettings.GetAreaVolumeSettings(document);
        if (settings is not null)
        {
            // Without area/volume settings the boundary location stays at the options' default.
            options.SpatialElementBoundaryLocation = settings.GetSpatialElementBoundaryLocation(spatialElementType);
        }

        return options;
    }

    /// <summary>
    /// Iterates every category in the document's Settings.Categories, including
    /// subcategories at any depth, and invokes the supplied action once per
    /// Category.
    /// </summary>
    public static void ForEachCategory(this Document document, Action<Category> action)
    {
        document.ThrowIfNull(nameof(document));
        action.ThrowIfNull(nameof(action));

        // Each top-level category is passed to the action before its subcategories, giving a
        // depth-first, parent-first order.
        foreach (Category category in document.Settings.Categories)
        {
            action(category);
            ForEachSubCategory(category, action);
        }
    }

    private static void ForEachSubCategory(Category category, Action<Category> action)
    {
        // Subcategories are reached only through their parent, so this recursion is the only way
        // nested levels are visited.
        if (category.SubCategories.Size <= 0)
        {
            return;
        }

        foreach (Category sub in category.SubCategories)
        {
            action(sub);
            ForEachSubCategory(sub, action);
        }
    }
}
