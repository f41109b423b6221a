using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object that lists the objects making up a view's content.
    /// </summary>
    public interface IViewContentReferrer : IAlmetiaObject
    {
        List<IAlmetiaObject> ViewContentReferences { get; set; }
    }
}
