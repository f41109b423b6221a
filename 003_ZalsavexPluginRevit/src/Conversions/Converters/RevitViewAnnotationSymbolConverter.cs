/*
 * Turns a pending Revit view annotation symbol conversion into a single domain object wrapped in a
 * Revit element conversion result. CanConvert first adds an element-presence check to the base
 * rules. ConvertCallback then reads the element's parameters and fills a
 * DomainViewAnnotationSymbol from the pending conversion's identifiers, order number and change
 * type.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using RevitElement = Autodesk.Revit.DB.Element;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitViewAnnotationSymbolConverter : MainThreadConverterBase<RevitViewAnnotationSymbolConversion>
    {
        private readonly ILogger logger;

        public RevitViewAnnotationSymbolConverter(IMainThreadDispatcher mainThreadDispatcher, ILogger<RevitViewAnnotationSymbolConverter> logger) : base(mainThreadDispatcher, logger.ThrowIfNull(nameof(logger)))
        {
            this.logger = logger;
        }

        /// <summary>
        /// Besides the base checks, a conversion with no annotation symbol element is rejected, so
        /// ConvertCallback can dereference it without a null check.
        /// </summary>
        protected override bool CanConvert(RevitViewAnnotationSymbolConversion pendingConversion)
        {
            return base.CanConvert(pendingConversion) &&
                   pendingConversion.AnnotationSymbolElement != null;
        }

        protected override IConversionResult ConvertCallback(RevitViewAnnotationSymbolConversion pendingConversion)
        {
            RevitElement annotationSymbolElement = pendingConversion.AnnotationSymbolElement;
            var elementParameters = annotationSymbolElement.GetAllParameters(logger, true);

            // The object's identity, name, parent container and view reference all come from the
            // pending conversion, not the element; only the properties are read from the Revit
            // element itself.
            DomainViewAnnotationSymbol convertedAnnotationSymbol = new()
            {
                ObjectId = pendingConversion.AnnotationSymbolZalsavexId,
                Name = pendingConversion.AnnotationSymbolName,
                Properties = elementParameters,
                ExternalProperties = GetExternalProperties(annotationSymbolElement, annotationSymbolElement.VersionGuid, default),
                SourceProperties = Core.Conversions.SourcePropertiesProvider.CreateSourcePropertiesDomain(pendingConversion.InternalId,
                    "Revit",
                    "ViewAnnotationSymbol"),
                ParentObjectId = pendingConversion.ContainerZalsavexId,
                ViewReferenceId = pendingConversion.ViewReferenceId
            };

            // The result carries exactly one domain object, keeps the pending conversion's order
            // number and change type, and passes null for its fifth argument.
            return new RevitElementConversionResult(pendingConversion.OrderNumber, annotationSymbolElement,
                new DomainObjects(convertedAnnotationSymbol), pendingConversion.ChangeType, null, pendingConversion.IsDesignAppObject);
        }
    }
}
