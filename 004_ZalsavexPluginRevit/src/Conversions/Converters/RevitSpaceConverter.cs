/*
 * Converts a Revit MEP space into one domain space. The space carries a single boundary ring, its
 * number, a name built from its spatial element type and name, and all of its parameters. The
 * boundary comes from RevitSpatialOutlineExporter, which receives the units, the section box info
 * and the internal id. CanConvert limits this converter to Space elements when IsZalsavex2 is
 * false. The result holds just that one domain space, with the target unit and owning model taken
 * from the options.
 */
using Autodesk.Revit.DB.Mechanical;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitSpaceConverter : MainThreadConverterBase<RevitElementConversion>
    {
        /// <summary>
        /// Kept so the parameter collection below can log through the same logger that was handed
        /// to the base class.
        /// </summary>
        private readonly ILogger logger;

        public RevitSpaceConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitSpaceConverter> logger)
            : base(mainThreadDispatcher, logger)
        {
            this.logger = logger;
        }

        protected override bool CanConvert(RevitElementConversion pendingConversion)
        {
            // Spaces are only handled here for the non-Zalsavex2 path; when IsZalsavex2 is set this
            // converter declines and the element is left to other converters.
            return base.CanConvert(pendingConversion) && !pendingConversion.ConversionOptions.IsZalsavex2 && pendingConversion.Element is Space;
        }

        protected override IConversionResult ConvertCallback(RevitElementConversion pendingConversion)
        {
            Space space = (Space)pendingConversion.Element;
            Revit3DConversionOptions opts = pendingConversion.ConversionOptions;

            // The outline is exported once per space and wrapped in a one-element array, so
            // BoundaryRings always holds exactly one ring, whatever that ring contains.
            var boundary = RevitSpatialOutlineExporter.Export(
                space,
                opts.Units,
                pendingConversion.SectionBoxInfo,
                pendingConversion.InternalId);
            // Name has the form "<type> : <name>"; a null space name leaves a trailing "type : ",
            // and a null Number becomes an empty string rather than null.
            var domainSpace = new DomainSpace
            {
                ObjectId = pendingConversion.ZalsavexId,
                ParentObjectId = pendingConversion.ZalsavexParentId,
                Name = $"{space.SpatialElementType} : {space.Name ?? string.Empty}",
                Number = space.Number ?? string.Empty,
                BoundaryRings = new[] { boundary },
                Properties = space.GetAllParameters(logger, true),
                ExternalProperties = GetExternalProperties(space, pendingConversion.Version, null),
                Unit = opts.Units.TargetUnit,
                ParentModel = opts.OwningModelReference
            };

            // Returns the source space alongside a single-object collection, preserving order
            // number and change type.
            return new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                space,
                new DomainObjects(domainSpace),
                pendingConversion.ChangeType);
        }
    }
}
