// Stand-in for RhinoCommon's document components (ModelComponent, ObjectAttributes, Layer, Material, Texture,
// FileReference, InstanceDefinition) and Rhino.Collections.ArchivableDictionary, kept in memory.
using System.Drawing;
using Rhino.Collections;
using Rhino.Runtime;

namespace Rhino.Collections
{
    /// <summary>A string-keyed dictionary of user values attached to objects and attributes.</summary>
    public partial class ArchivableDictionary : IEnumerable<KeyValuePair<string, object>>
    {
        internal readonly Dictionary<string, object> Items = new(StringComparer.OrdinalIgnoreCase);

        public bool Set(string key, string value) { Items[key] = value; return true; }

        public bool TryGetString(string key, out string value)
        {
            value = Items.TryGetValue(key, out var v) && v is string s ? s : null!;
            return value is not null;
        }

        public ArchivableDictionary Clone() { var copy = new ArchivableDictionary(); foreach (var pair in Items) copy.Items[pair.Key] = pair.Value; return copy; }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    public abstract partial class ModelComponent : CommonObject
    {
        /// <summary>Separates the names of nested components, e.g. parent and child layers.</summary>
        public const string NamePathSeparator = "::";

        public Guid Id { get; set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public virtual string Name { get; set; } = string.Empty;
        public bool IsDeleted { get; internal set; }
    }

    public partial class ObjectAttributes : CommonObject
    {
        public string Name { get; set; } = string.Empty;
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public int MaterialIndex { get; set; } = -1;
        public bool Visible { get; set; } = true;
        public ObjectMode Mode { get; set; } = ObjectMode.Normal;
        public ArchivableDictionary UserDictionary { get; private set; } = new();

        /// <summary>Nothing reads user strings here, so none are kept.</summary>
        public bool SetUserString(string key, string value) => true;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.UserDictionary = UserDictionary.Clone();
            return copy;
        }
    }

    public partial class Layer : ModelComponent
    {
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public Guid ParentLayerId { get; set; }
        public RhinoDoc? Document { get; internal set; }

        /// <summary>The names of the parent layers and this one, joined by NamePathSeparator.</summary>
        public string FullPath
        {
            get
            {
                var parent = ParentLayerId == Guid.Empty ? null : Document?.Layers.FindId(ParentLayerId);
                return parent is null ? Name : parent.FullPath + NamePathSeparator + Name;
            }
        }
    }

    public partial class Material : ModelComponent
    {
        private Texture? bitmapTexture;

        public Color DiffuseColor { get; set; } = Color.White;
        public Color TransparentColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public PhysicallyBasedMaterial PhysicallyBased => new(this);

        public Texture? GetBitmapTexture() => bitmapTexture;

        public bool SetBitmapTexture(string filename)
        {
            bitmapTexture = new Texture { FileName = filename };
            return true;
        }

        public void ToPhysicallyBased() { }
    }

    /// <summary>The physically based view of a material: its base colour and alpha follow the material's diffuse colour and transparency.</summary>
    public partial class PhysicallyBasedMaterial
    {
        private readonly Material material;

        internal PhysicallyBasedMaterial(Material material) { this.material = material; }

        public Rhino.Display.Color4f BaseColor
        {
            get => new(material.DiffuseColor);
            set => material.DiffuseColor = value.AsSystemColor();
        }

        public double Alpha
        {
            get => 1.0 - material.Transparency;
            set => material.Transparency = 1.0 - value;
        }

        /// <summary>Opacity of the material as a whole (kept apart from Alpha).</summary>
        public double Opacity { get; set; } = 1.0;

        /// <summary>Writes the physically based values into the legacy material fields.</summary>
        public void SynchronizeLegacyMaterial() => material.Transparency = 1.0 - Alpha * Opacity;
    }

    public partial class Texture : CommonObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string FileName { get; set; } = string.Empty;

        /// <summary>A new reference to the texture's file on each call; dispose it after use.</summary>
        public Rhino.FileIO.FileReference FileReference => new(FileName);
    }
}

namespace Rhino.FileIO
{
    public partial class FileReference : IDisposable
    {
        public FileReference(string fullPath) { FullPath = fullPath ?? string.Empty; }

        public string FullPath { get; }
        public bool IsSet => !string.IsNullOrEmpty(FullPath);
        public void Dispose() { }
    }
}
