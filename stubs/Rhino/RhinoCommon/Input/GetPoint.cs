// Stand-in for RhinoCommon's Rhino.Input.Custom.GetPoint: the point is typed on the command line as "x,y,z" (from a
// script's next word or, in the host program, a typed answer); "!" or no answer cancels.
using System.Globalization;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input
{
    public enum GetResult { Cancel = 1, Point = 8 }
}

namespace Rhino.Input.Custom
{
    public partial class GetPoint : IDisposable
    {
        private string prompt = string.Empty;
        private Point3d point = Point3d.Unset;
        private Result result = Result.Nothing;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt;

        public GetResult Get()
        {
            var answer = RhinoApp.NextInput(prompt);
            var parts = answer?.Split(',');
            if (answer is null || answer == "!" || parts!.Length is < 2 or > 3
                || !parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                result = Result.Cancel;
                return GetResult.Cancel;
            }
            var values = parts.Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            point = new Point3d(values[0], values[1], values.Length == 3 ? values[2] : 0);
            result = Result.Success;
            return GetResult.Point;
        }

        public Point3d Point() => point;
        public Result CommandResult() => result;
        public void Dispose() { }
    }
}
