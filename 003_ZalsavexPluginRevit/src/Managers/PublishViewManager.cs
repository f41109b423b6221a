using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Transactions;

namespace Zalsavex.Plugin.Revit.Managers
{
    /// <summary>
    /// Manages a 3D publishing view for a Revit document, which is used to export the model.
    /// </summary>
    internal class PublishViewManager
    {
        private readonly Document revitDocument;
        private readonly RevitTransactionsService transactionsService;
        private readonly ILogger logger;

        /// <summary>
        /// Gets or sets the publishing 3D view for the Zalsavex model.
        /// </summary>
        public View3D? PublishingView { get; set; }

        /// <summary>
        /// Gets publishing view
        /// </summary>
        /// <param name="document"></param>
        /// <param name="transactionsService"></param>
        /// <param name="logger"></param>
        public PublishViewManager(Document document, RevitTransactionsService transactionsService, ILogger<PublishViewManager> logger)
        {
            document.ThrowIfNull();

            revitDocument = document;
            this.transactionsService = transactionsService;
            this.logger = logger;
            // The view is only looked up here, never created, so constructing the manager starts
            // no transaction.
            PublishingView = GetPublishingView();
        }

        /// <summary>
        /// Gets or creates a 3D view for Zalsavex, which is used to export the model.
        /// </summary>
        public bool GetOrCreatePublishingView()
        {
            // Looks the view up again in case it was created or renamed since construction.
            if (PublishingView == null || !PublishingView.IsValidObject)
            {
                PublishingView = GetPublishingView();
            }

            if (PublishingView == null)
            {
                // Create a new 3D view if the publishing view is not set
                try
                {
                    transactionsService.ExecuteInTransaction(
                        () =>
                        {
                            // If no 3D view family type exists, InvalidElementId is passed and the
                            // creation is expected to throw. That exception is caught below, so
                            // the method returns false.
                            PublishingView = View3D.CreateIsometric(revitDocument, GetPublishingViewTypeId());
                            // This name must match the lookup in GetPublishingView; otherwise a
                            // new view is created on every call.
                            PublishingView.Name = "Zalsavex 3D View";
                        },
                        revitDocument,
                        UIStrings.TransactionName_CreateZalsavexPublishingView);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "Exception while creating a publishing view.");
                }
            }

            return PublishingView != null && PublishingView.IsValidObject;
        }

        /// <summary>
        /// Gets or creates a publishing view and activates it
        /// </summary>
        /// <returns></returns>
        public bool GetOrCreateAndActivatePublishingView()
        {
            var viewAvailable = GetOrCreatePublishingView();
            if (!viewAvailable)
            {
                logger.LogError("Failed to get or create the Publishing view.");

                // No available publishing view, abort
                return false;
            }

            // Activate the publishing view
            using var uiDocument = new UIDocument(PublishingView!.Document);
            try
            {
                uiDocument.ActiveView = PublishingView;
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to activate the Publishing view.");
            }

            return true;
        }

        /// <summary>
        ///     Gets a value indicating whether any changes are made to the active view.
        /// </summary>
        /// <param name="e">The <see cref="Autodesk.Revit.DB.Events.DocumentChangedEventArgs" /> instance containing the event data.</param>
        /// <returns>
        ///     <c>true</c> if anything changed with the active main view settings; otherwise, <c>false</c>.
        /// </returns>
        public bool VisibilityChanged(DocumentChangedEventArgs e)
        {
            e.ThrowIfNull();

            // The view is changed when the element visibility in it is changed (e.g. the category is hidden).
            if (PublishingView != null && e.GetModifiedElementIds(filter3dView).Contains(PublishingView.Id))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get all available 3D views
        /// </summary>
        /// <returns></returns>
        public IEnumerable<View3D> Get3dViews()
        {
            return new FilteredElementCollector(revitDocument)
                .OfClass(typeof(View3D))
                .ToElements()
                .Cast<View3D>()
                .Where(v => !v.IsTemplate);
        }

        /// <summary>
        /// Matches by exact, case-sensitive name and includes templates. The first matching View3D
        /// wins when names are duplicated.
        /// </summary>
        private View3D? GetPublishingView()
        {
            return new FilteredElementCollector(revitDocument)
                .OfClass(typeof(View3D))
                .FirstOrDefault(v => v.Name.Equals("Zalsavex 3D View", StringComparison.Ordinal)) as View3D;
        }

        private ElementId GetPublishingViewTypeId()
        {
            return new FilteredElementCollector(revitDocument).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional)?.Id ?? ElementId.InvalidElementId;
        }

        private static readonly ElementFilter filter3dView = new ElementClassFilter(typeof(View3D));
    }
}
