/*
 * Base for project assets: they carry a container name plus a category, and are ordered by
 * category and then by name. Each asset also formats itself as a one-line label. Subclasses supply
 * Category, either as a fixed label or read from their wrapper.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using System.Text;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public abstract class ZalsavexAsset : ZalsavexContainer, IComparable<ZalsavexAsset>
    {
        public const string ThreeDCategory = "3d model";
        public const string ThreeDCategoryShort = "3d";
        public const string PDFCategory = "PDF";
        public const string ImageCategory = "Image";
        public const string MiscellaneousCategory = "Miscellaneous";
        public const string MiscellaneousCategoryShort = "Misc";
        public const string ViewCategory = "View";

        public abstract string Category { get; }

        protected ZalsavexAsset(
            IZalsavexKnownObjectWrapper wrapper, ZalsavexProject project)
            : base(wrapper, project)
        {
        }

        public int CompareTo(ZalsavexAsset other)
        {
            if (other == null)
            {
                // A null other sorts before this asset, so nulls come first in an ascending sort.
                return 1;
            }

            // Both comparisons use the culture-sensitive String.CompareTo. For example, an asset
            // in "3d model" precedes one in "Image" whatever their names, and only equal
            // categories fall through to comparing names.
            var comp = Category.CompareTo(other.Category);
            if (comp == 0)
            {
                return Name.CompareTo(other.Name);
            }

            return comp;
        }

        public override string ToString()
        {
            // Builds labels such as Image: "Plan", created by: u1 followed by the object id. The
            // name part is dropped when the name is empty, and the creator part when the creator
            // is null.
            StringBuilder sb = new StringBuilder(Category);
            var name = Name;
            if (!string.IsNullOrEmpty(name))
            {
                sb.Append(": \"" + name + "\"");
            }

            if (CreatedBy != null)
            {
                sb.Append(", created by: " + CreatedBy);
            }

            sb.Append(" " + ObjectId.ToString());
            return sb.ToString();
        }
    }
}
