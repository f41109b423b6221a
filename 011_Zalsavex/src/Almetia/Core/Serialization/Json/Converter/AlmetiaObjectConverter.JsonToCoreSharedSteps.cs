/*
 * Copies data from a JSON-side almetia object onto a core model object that the caller passes in
 * already created. Each step checks the JSON object and the result for a matching pair of
 * interfaces and fills only the members both sides support, so a result that lacks an interface is
 * left untouched. Nested references such as view, camera target, viewer, visibility and display
 * are converted by recursive calls to Convert, which pass only externalIdMap and changesetId and
 * leave the other arguments null. For views, the Properties that were copied are replaced by a
 * merged copy that also holds the view name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Model = Almetia.Core.Model;

    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        /// Key under which MergeViewProperties stores a view's name in the Properties dictionary.
        /// </summary>
        public const string ViewName = "almetia/view/name";

        /// <summary>
        /// ContainedProperties is assigned only when the JSON has a ChildOrder and the result
        /// implements IContainedObject; otherwise it keeps whatever value it already had.
        /// </summary>
        private static void ConvertJsonContainedProperties(Serialization.Json.Model.IAlmetiaObject jsonObject, Model.IAlmetiaObject result)
        {
            if (jsonObject.ChildOrder.HasValue)
            {
                if (result is Model.IContainedObject containedObject)
                {
                    containedObject.ContainedProperties = new Model.ContainedProperties
                    {
                        Order = jsonObject.ChildOrder.Value
                    };
                }
            }
        }

        /// <summary>
        /// Works on a new dictionary, so the caller's existingProperties is never modified. A
        /// non-empty name overwrites any ViewName entry already present. Returns null rather than
        /// an empty dictionary: null properties with an empty name give null, while null properties
        /// with name "A" give one entry, ViewName mapped to "A".
        /// </summary>
        private static Dictionary<string, string>? MergeViewProperties(Dictionary<string, string>? existingProperties, string? viewName)
        {
            var newProperties = existingProperties != null
                ? new Dictionary<string, string>(existingProperties)
                : new Dictionary<string, string>();

            if (!String.IsNullOrEmpty(viewName))
            {
                newProperties[ViewName] = viewName!;
            }

            return newProperties.Count > 0 ? newProperties : null;
        }

        /// <summary>
        /// Each representation member is set only when both sides implement the matching interface.
        /// A null thumbnail or null detail levels becomes the property type's default, and a null
        /// Representations list stays null instead of becoming an empty array.
        /// </summary>
        private static void ConvertJsonRepresentations(Serialization.Json.Model.IAlmetiaObject jsonObject, Model.IAlmetiaObject result)
        {
            if (jsonObject is Serialization.Json.Model.IDisplayable displayableJson
                && result is Model.IDisplayable displayable)
            {
                displayable.Thumbnail = displayableJson.Thumbnail == null ? default : RepresentationConverter.Convert(displayableJson.Thumbnail);
            }

            if (jsonObject is Serialization.Json.Model.IDetailLevels detailLevelJson
                && result is Model.IDetailLevels detailLevel)
            {
                detailLevel.DetailLevels = detailLevelJson.DetailLevels == null ? default : RepresentationConverter.Convert(detailLevelJson.DetailLevels);
            }

            if (jsonObject is Serialization.Json.Model.IRepresentable representableJson
                && result is Model.IPropertyBlobRepresentableObject propertyBlobRepresentable)
            {
                propertyBlobRepresentable.PropertyBlobRepresentations = representableJson.Representations?.Select(RepresentationConverter.Convert).ToArray();
            }
        }

        /// <summary>
        /// Every nested reference goes through the same Convert overload, so external ids are
        /// resolved through externalIdMap and tagged with changesetId consistently across all
        /// reference kinds.
        /// </summary>
        private static void ConvertJsonViewObjects(Serialization.Json.Model.IAlmetiaObject jsonObject, Model.IAlmetiaObject result, Dictionary<Model.ExternalId, Guid>? externalIdMap, Guid? changesetId)
        {
            if (jsonObject is Serialization.Json.Model.IViewReferrer refererJson
                && result is Model.IViewReferrer referer)
            {
                referer.ViewReference = Convert(refererJson.ViewReference, null, null, null, null, null, null, externalIdMap, null, changesetId);
            }

            if (jsonObject is Serialization.Json.Model.IViewContentReferrer viewContentReferrerJson
                && result is Model.IViewContentReferrer viewContentReferrer)
            {
                viewContentReferrer.ViewContentReferences = viewContentReferrerJson.ViewContentReferences?.Select(x => Convert(x, null, null, null, null, null, null, externalIdMap, null, changesetId)).ToList();
            }

            if (jsonObject is Serialization.Json.Model.IViewer viewContainer
                && result is Model.IViewer viewHaver)
            {
                viewHaver.CameraTarget = Convert(viewContainer.CameraTarget, null, null, null, null, null, null, externalIdMap, null, changesetId);
                viewHaver.ViewerReference = Convert(viewContainer.ViewerReference, null, null, null, null, null, null, externalIdMap, null, changesetId);
                viewHaver.Camera = viewContainer.Camera;
                viewHaver.IsConstrained = viewContainer.IsConstrained;

                // For an AlmetiaView, a transformation matrix already on the result takes
                // precedence. The camera's matrix is copied as a new array only when the view has
                // none.
                if (viewHaver is Model.AlmetiaView)
                {
                    if (viewHaver.TransformationMatrix == null)
                    {
                        viewHaver.TransformationMatrix = viewContainer.Camera?.TransformationMatrix?.ToArray();
                    }
                }

                // Fallback: when converting the viewer's CameraTarget left it null and the JSON is
                // a View, the view's own Target is converted instead.
                if (viewHaver.CameraTarget == null && result is Model.AlmetiaView viewToSetCameraTarget && jsonObject is Serialization.Json.Model.View jsonView)
                {
                    viewToSetCameraTarget.CameraTarget = Convert(jsonView.Target, null, null, null, null, null, null, externalIdMap, null, changesetId);
                }
            }

            if (jsonObject is Serialization.Json.Model.ISceneObjectVisibility sceneObjectVisibilityReferrerJson
                && result is Model.ISceneObjectVisibility sceneObjectVisibilityReferrer)
            {
                // Planes that already carry transforms are preferred. Otherwise each plain Hessian
                // entry is wrapped in a new Plane, and when both lists are null the result is
                // null.
                sceneObjectVisibilityReferrer.ClippingPlanesWithTransforms = sceneObjectVisibilityReferrerJson.ClippingPlanesWithTransforms
                    ?? sceneObjectVisibilityReferrerJson.ClippingPlanes?.Select(h => new Model.Geometry2.Plane { Hessian = h }).ToList();
                sceneObjectVisibilityReferrer.ClippingPlanesVisibility = GetVisibilityOption(sceneObjectVisibilityReferrerJson.ClippingPlanesVisibility);
                sceneObjectVisibilityReferrer.ClippedObjectsVisibility = GetVisibilityOption(sceneObjectVisibilityReferrerJson.ClippedObjectsVisibility);
                sceneObjectVisibilityReferrer.ShadowsVisibility = GetVisibilityOption(sceneObjectVisibilityReferrerJson.ShadowsVisibility);
                sceneObjectVisibilityReferrer.EdgesVisibility = GetVisibilityOption(sceneObjectVisibilityReferrerJson.EdgesVisibility);
                // ObjectType is cast by its numeric value. Any VisibilityOption other than false
                // maps to On. The Select is not materialized here, so the mapping runs again each
                // time the sequence is enumerated.
                sceneObjectVisibilityReferrer.TypeVisibility = sceneObjectVisibilityReferrerJson.TypeVisibility?.Select(x => new Model.TypeVisibility
                {
                    ObjectType = (Model.AlmetiaObjectType)x.ObjectType,
                    VisibilityOption = x.VisibilityOption == false ? Model.VisibilityOption.Off : Model.VisibilityOption.On,
                });
                // Same rule as TypeVisibility: the object chain is passed through unchanged, and
                // only an explicit false gives Off.
                sceneObjectVisibilityReferrer.ObjectVisibility = sceneObjectVisibilityReferrerJson.ObjectVisibility?.Select(x => new Model.ObjectChainVisibility
                {
                    ObjectChain = x.ObjectChain,
                    VisibilityOption = x.VisibilityOption == false ? Model.VisibilityOption.Off : Model.VisibilityOption.On,
                });
                sceneObjectVisibilityReferrer.CustomSceneVisibility = sceneObjectVisibilityReferrerJson.CustomSceneVisibility;

                sceneObjectVisibilityReferrer.VisibilityReference = Convert(sceneObjectVisibilityReferrerJson.VisibilityReference, null, null, null, null, null, null, externalIdMap, null, changesetId);
            }

            if (jsonObject is Serialization.Json.Model.ISceneObjectDisplay sceneViewDisplayReferrerJson
                && result is Model.ISceneObjectDisplay sceneViewDisplayReferrer)
            {
                // A missing display mode stays null; otherwise the JSON value is cast by number
                // into Model.DisplayMode.
                sceneViewDisplayReferrer.SceneDisplayMode = sceneViewDisplayReferrerJson.DisplayMode == null ? (Model.DisplayMode?)null : (Model.DisplayMode)sceneViewDisplayReferrerJson.DisplayMode;
                sceneViewDisplayReferrer.AmbientOcclusionDisplayModifier = GetDisplayModifierOption(sceneViewDisplayReferrerJson.AmbientOcclusionDisplayModifier);
                // Both ObjectType and DisplayMode are numeric casts, and the sequence stays lazy
                // like the visibility lists above.
                sceneViewDisplayReferrer.TypeDisplayMode = sceneViewDisplayReferrerJson.TypeDisplayMode?.Select(x => new Model.TypeDisplayMode
                {
                    ObjectType = (Model.AlmetiaObjectType)x.ObjectType,
                    DisplayMode = (Model.DisplayMode)x.DisplayMode,
                });
                sceneViewDisplayReferrer.ObjectDisplayMode = sceneViewDisplayReferrerJson.ObjectDisplayMode?.Select(x => new Model.ObjectChainDisplayMode
                {
                    ObjectChain = x.ObjectChain,
                    DisplayMode = (Model.DisplayMode)x.DisplayMode,
                });

                sceneViewDisplayReferrer.CustomSceneDisplay = sceneViewDisplayReferrerJson.CustomSceneDisplay;

                sceneViewDisplayReferrer.DisplayReference = Convert(sceneViewDisplayReferrerJson.DisplayReference, null, null, null, null, null, null, externalIdMap, null, changesetId);
            }
        }

        /// <summary>
        /// Keeps the three states distinct: null means unspecified and returns null, true returns
        /// On, and false returns Off.
        /// </summary>
        private static Model.VisibilityOption? GetVisibilityOption(bool? jsonValue)
        {
            if (!jsonValue.HasValue)
            {
                return null;
            }

            return jsonValue.Value
                    ? Model.VisibilityOption.On
                    : Model.VisibilityOption.Off;
        }

        /// <summary>
        /// Same three-way mapping as GetVisibilityOption: null stays null, true gives Enabled, and
        /// false gives Disabled.
        /// </summary>
        private static Model.DisplayModifierOption? GetDisplayModifierOption(bool? jsonValue)
        {
            if (!jsonValue.HasValue)
            {
                return null;
            }

            return jsonValue.Value
                    ? Model.DisplayModifierOption.Enabled
                    : Model.DisplayModifierOption.Disabled;
        }

        /// <summary>
        /// Copies the members every almetia object shares. The source properties come from the
        /// caller rather than from the JSON.
        /// </summary>
        private static void ConvertJsonAlmetiaObjectProperties(Serialization.Json.Model.IAlmetiaObject jsonObject, Model.IAlmetiaObject result, Model.SourceProperties? coreSourceProperties)
        {
            // ObjectState is cast by its numeric value, and null stays null.
            result.State = (Almetia.Core.Model.ObjectState?)jsonObject.ObjectState;
            result.Properties = jsonObject.Properties;
            result.ExternalProperties = jsonObject.ExternalProperties != null ? ExternalPropertiesConverter.Convert(jsonObject.ExternalProperties) : null;
            result.SourceProperties = coreSourceProperties;

            // The matrix is copied into a new array, so the result does not share the JSON
            // object's storage.
            result.TransformationMatrix = jsonObject.TransformationMatrix?.ToArray();
            result.CreatedTimestamp = jsonObject.CreatedTimestamp;
            result.ModifiedTimestamp = jsonObject.ModifiedTimestamp;

            // A Transform that has no flat matrix gets its nested rows flattened row by row; for
            // example, rows [[a,b],[c,d]] become [a,b,c,d].
            if (jsonObject is Serialization.Json.Model.Math.Transform transformJson)
            {
                if (result.TransformationMatrix == null)
                {
                    result.TransformationMatrix = transformJson.TransformMatrix?.SelectMany(v => v).ToArray();
                }
            }

            // For a View, this replaces the Properties assigned above with a copy that also
            // records the view's Name under ViewName.
            if (jsonObject is Serialization.Json.Model.View viewJson)
            {
                result.Properties = MergeViewProperties(viewJson.Properties, viewJson.Name);
            }
        }
    }
}
