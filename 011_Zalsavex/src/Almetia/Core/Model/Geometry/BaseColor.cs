using System;
using System.Collections.Generic;

namespace Almetia.Core.Model.Geometry
{
    /// <summary>
    /// Base colour of a mesh: colour channels in ColorSpace, or a texture map by MapId.
    /// </summary>
    public sealed class BaseColor
    {
        public List<double> Color { get; set; }

        public int? ColorSpace { get; set; }

        public Guid? MapId { get; set; }
    }
}
