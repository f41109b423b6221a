/*
 * Tracks the image types of one Revit document by element id, with the path each had when stored,
 * and reports which ids were added, changed or removed since then. Add, Update and Delete bring
 * the stored map back in step once changes are handled. GetChangedIds compares the map with the
 * live document.
 */
namespace Zalsavex.Plugin.Revit.Managers;

internal class ImageTypeManager
{
    private readonly Document revitDocument;
    private readonly Dictionary<ElementId, ImageTypeData> dataMap;
    private readonly ILogger logger;

    public ImageTypeManager(Document document, ILogger<ImageTypeManager> logger)
    {
        document.ThrowIfNull();

        this.revitDocument = document;
        this.logger = logger;
        dataMap = [];
    }

    public void Add(ImageType imageType)
    {
        imageType.ThrowIfNull();

        // Each id may be stored only once; a second Add throws instead of overwriting the stored
        // path.
        if (dataMap.ContainsKey(imageType.Id))
        {
            throw new InvalidOperationException("The image type already stored.");
        }

        dataMap.Add(imageType.Id, new(imageType));
    }

    public void Update(ImageType imageType)
    {
        imageType.ThrowIfNull();

        if (!dataMap.TryGetValue(imageType.Id, out var data))
        {
            throw new InvalidOperationException("The image type is not stored.");
        }

        // Refreshes the stored path so this type stops being reported as modified.
        data.Update();
    }

    public void Delete(ElementId id)
    {
        id.ThrowIfNull();

        if (!dataMap.ContainsKey(id))
        {
            throw new InvalidOperationException("The element id is not stored.");
        }

        dataMap.Remove(id);
    }

    public (IEnumerable<ElementId> AddedIds, IEnumerable<ElementId> ModifiedIds, IEnumerable<ElementId> DeletedIds) GetChangedIds()
    {
        try
        {
            // GetModifiedIds and GetDeletedIds run only when the caller enumerates them, so they
            // see the map as it is at that time.
            return (GetAddedIds(), GetModifiedIds(), GetDeletedIds());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during diff calculation for changes.");
        }

        return (Enumerable.Empty<ElementId>(), Enumerable.Empty<ElementId>(), Enumerable.Empty<ElementId>());
    }

    public bool HasId(ElementId elementId)
    {
        elementId.ThrowIfNull();

        return dataMap.ContainsKey(elementId);
    }

    public void Clear()
    {
        dataMap.Clear();
    }

    private IEnumerable<ElementId> GetModifiedIds()
    {
        foreach (var imageData in this.dataMap)
        {
            // Elements that are no longer valid are skipped here; only live types whose path
            // differs from the stored one count as modified.
            if (imageData.Value.ImageType.IsValidObject && !imageData.Value.Validate())
            {
                yield return imageData.Value.ImageType.Id;
            }
        }
    }

    private IEnumerable<ElementId> GetAddedIds()
    {
        // A document image type counts as added when no stored entry has its id, found by scanning
        // all stored values for each type.
        return revitDocument.GetElementsByPredicate<ImageType>(it => !this.dataMap.Values.Any(dm => dm.ImageType.Id == it.Id)).Select(it => it.Id);
    }

    private IEnumerable<ElementId> GetDeletedIds()
    {
        // A stored id counts as deleted once the document no longer resolves it to an element.
        return this.dataMap.Keys.Where(id => revitDocument.GetElement(id) == null);
    }

    private class ImageTypeData
    {
        public ImageType ImageType { get; }
        public string Path { get; private set; }

        public ImageTypeData(ImageType imageType)
        {
            imageType.ThrowIfNull();
            Path = imageType.Path;
            ImageType = imageType;
        }

        public void Update()
        {
            // An invalid element keeps its last stored path.
            if (!ImageType.IsValidObject)
            {
                return;
            }

            Path = ImageType.Path;
        }

        public bool Validate()
        {
            return ImageType.IsValidObject && Path == ImageType.Path;
        }
    }
}
