using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Data.Geometry.V1;
using ExternalModels = Zalsavex.Plugin.Core.Models.External;

namespace Zalsavex.Plugin.Core.Transport.Converters;

    /// <summary>
    /// Converts line models to GRPC Line2 component.
    /// </summary>
    public static class AlmetiaLineToLine2Converter
    {
        // ===== Domain Line Conversion =====

        /// <summary>
        /// Converts an external Line (internal wrapper model) to GRPC Line2 component.
        /// Line2 uses Origin + Direction + Domain, so we compute direction from start/end points.
        /// </summary>
        /// <param name="externalLine">The external Line model to convert (internal wrapper around Almetia Line).</param>
        /// <returns>A GRPC Line2 object, or null if input is null.</returns>
        public static Line2? ToLine2(DomainLine externalLine)
        {
            // Only the X and Y of each endpoint are read, so any third coordinate is dropped.
            if (externalLine == null)
            {
                return null;
            }

            // Extract line properties from external model
            var sx = externalLine.Start.X;
            var sy = externalLine.Start.Y;
            var ex = externalLine.End.X;
            var ey = externalLine.End.Y;

            return ToLine2FromEndpoints(sx, sy, ex, ey);
        }

        /// <summary>
        /// Converts a line represented by endpoints to Line2 (Origin + Direction + Domain).
        /// </summary>
        /// <param name="sx">Start X coordinate.</param>
        /// <param name="sy">Start Y coordinate.</param>
        /// <param name="ex">End X coordinate.</param>
        /// <param name="ey">End Y coordinate.</param>
        /// <returns>A Line2 with normalized direction and domain 0 to length.</returns>
        private static Line2 ToLine2FromEndpoints(double sx, double sy, double ex, double ey)
        {
            // Compute direction
            var dx = ex - sx;
            var dy = ey - sy;

            // Normalize to unit vector
            var length = Math.Sqrt(dx * dx + dy * dy);
            
            var origin = new Point2
            {
                X = sx,
                Y = sy
            };

            // The 1e-10 cutoff guards against dividing by a zero or near-zero length; a degenerate
            // line gets the +X direction and a domain of 0 to 0.
            var dir = length > 1e-10 ? new UnitVector2 { X = dx / length, Y = dy / length } : new UnitVector2 { X = 1.0, Y = 0.0 }; // Default direction if zero length

            // The domain runs over real distance from the start point. For example, start (1,1)
            // and end (4,5) give direction (0.6,0.8) and a domain of 0 to 5.
            var domain = new Domain
            {
                Start = 0.0,
                End = length
            };

            return new Line2
            {
                Origin = origin,
                Dir = dir,
                Domain = domain
            };
        }
    }
