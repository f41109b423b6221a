using Almetia.Core.Model;
using Almetia.Core.Model.External;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Serialization.Json.Model;
using Almetia.UserManagement.Common.Model;
using System;
using AlmetiaGeomModel = Almetia.Core.Model.Geometry;
using AlmetiaJsonModel = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Conversion between Almetia core and Json serialization model.
    /// </summary>
    public static partial class AlmetiaObjectConverter
    {
    }
}
