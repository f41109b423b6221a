using Autodesk.Revit.DB;
using System;

namespace Zalsavex.Plugin.Revit.Extracting
{
    /// <summary>
    /// Represents an extraction filter for extracting elements from a Revit model.
    /// </summary>
    public sealed class ExtractionFilter
    {
        /// <summary>
        /// Null means no exclusion. Callers should check HasExclusion before reading
        /// ExclusionFilter, which throws in that case.
        /// </summary>
        private readonly ElementFilter? exclusionFilter;

        /// <summary>
        /// Create a new instance of the <see cref="ExtractionFilter"/> class.
        /// </summary>
        /// <param name="extractionFilter">An element filter used for element extraction.</param>
        /// <param name="exclusionFilter">An element filter used for element exclusion. If <c>null</c>, no exclusion filter is used.</param>
        public ExtractionFilter(ElementFilter extractionFilter, ElementFilter? exclusionFilter)
        {
            // Stored without a null check.
            MainFilter = extractionFilter;
            this.exclusionFilter = exclusionFilter;
        }

        /// <summary>
        /// Gets the main element filter.
        /// </summary>
        public ElementFilter MainFilter { get; }

        /// <summary>
        /// Gets the exclusion filter if one exists.
        /// </summary>
        public ElementFilter ExclusionFilter => exclusionFilter 
            ?? throw new InvalidOperationException("Exclusion filter is not set.");

        /// <summary>
        /// Indicates whether the filter has an exclusion.
        /// </summary>
        public bool HasExclusion => exclusionFilter != null;
    }
}
