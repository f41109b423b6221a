using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core;
using Rhino;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Conversions
{
    public class RhinoConversionOptions
    {
        /// <summary>
        /// Every RhinoConversionBase that is not given its own options shares this instance, so
        /// setting its properties affects all of them. The document serial is read once, when the
        /// type is initialized, and is 0 when no document is active.
        /// </summary>
        public static readonly RhinoConversionOptions Default =
            new()
            {
                Units =
                    new UnitSettings(
                        Unit.Meter,
                        Unit.Meter),
                MeshingParameters =
                    MeshingParameters.QualityRenderMesh,
                DocumentRuntimeSerialNumber =
                    (uint)(RhinoDoc.ActiveDoc is not null ? RhinoDoc.ActiveDoc.RuntimeSerialNumber : 0)
            };

        public UnitSettings Units { get; set; }

        public MeshingParameters MeshingParameters { get; set; }

        public uint DocumentRuntimeSerialNumber { get; set; }
    }
}
