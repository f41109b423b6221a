using System.Collections.Generic;
using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Models;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces
{
    /// <summary>
    /// Is result of pending converstion or postconversion that can run further conversion.
    ///
    /// In DesignAutomation, we need to run a post conversion to convert the artifacts we generated.
    /// The purpose of this interface is for each one to describe how a downstream conversion can convert them.
    /// </summary>
    public interface IPostConvertible : IConversionResult
    {
        /// <summary>
        /// This contains all the objects coming from conversion that need to
        /// be placed into the artifacts.
        /// </summary>
        IEnumerable<ExportedObject> ExportedObjects { get; }

        /// <summary>
        /// either we have objects to export or artifacts from which we can conver to almetia objects.
        /// </summary>
        bool HasPostConvertibles { get; }

        /// <summary>
        /// Once the conversion is complete
        /// </summary>
        void ApplyZalsavexObjects(IEnumerable<IAlmetiaObject> zalsavexObjects);
    }
}
