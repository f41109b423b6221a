// Stand-in for RhinoCommon's Rhino.Render.RenderMaterial and RenderTexture: a render material made from a document
// material, turned back into one, and told apart by name as gem or glass.
using Rhino.DocObjects;

namespace Rhino.Render
{
    public partial class RenderTexture
    {
        public enum TextureGeneration { Allow = 0 }
    }

    public partial class RenderMaterial
    {
        private readonly Material material;

        private RenderMaterial(Material material) { this.material = material; }

        public string Name => material.Name;
        public bool SmellsLikeGem => Name.Contains("gem", StringComparison.OrdinalIgnoreCase);
        public bool SmellsLikeGlass => Name.Contains("glass", StringComparison.OrdinalIgnoreCase);

        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc? doc) => new(material);

        public Material ToMaterial(RenderTexture.TextureGeneration tg) => material;
    }
}
