// Stand-in for RhinoWindows' RhinoWindows.Forms.Dpi: scales sizes given at 96 DPI to the screen's DPI. There is no
// screen here: the scale is 1 unless RHINO_DPI_SCALE (e.g. 1.5) says otherwise.
using System.Globalization;

namespace RhinoWindows.Forms
{
    public static partial class Dpi
    {
        public static double ScaleFactor =>
            double.TryParse(Environment.GetEnvironmentVariable("RHINO_DPI_SCALE"), NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && scale > 0 ? scale : 1.0;

        /// <summary>The value scaled to the screen and rounded, e.g. 20 at a scale of 1.5 gives 30.</summary>
        public static int ScaleInt(int value) => (int)Math.Round(value * ScaleFactor);
    }
}
