/*
 * Material name, base color and opacity of an extracted object; GetCRC32Code chains
 * RhinoMath.CRC32 from seed zero over the name's UTF-8 bytes, then the ARGB value, then opacity.
 */
#nullable enable

using System.Diagnostics;
using System.Drawing;
using Rhino;

namespace Zalsavex.Plugin.Rhino.Extracting
{
    [DebuggerStepThrough]
    public record ExtractedAppearance(
        string BaseMaterialName,
        Color BaseColor,
        double Opacity
    )
    {
        public uint GetCRC32Code()
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(BaseMaterialName);

            return RhinoMath.CRC32(
                RhinoMath.CRC32(
                    RhinoMath.CRC32(0u, bytes),
                    BaseColor.ToArgb()),
                Opacity);
        }
    };
}
