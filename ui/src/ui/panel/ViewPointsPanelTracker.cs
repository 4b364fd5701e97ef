/*
 * Checks, while a viewpoint is focused, whether the scene has drifted from what it stores: camera
 * pose, section planes, layer visibility, fly mode and height, and sheet placement. Update calls
 * the checks each frame in a fixed order, and each runs on its own 0.4 s countdown. A check that
 * finds drift sets the focused model's SceneHasBeenChanged flag, which the Update button's blocked
 * state is read from. Once the flag is set, every check stops comparing until refocusing clears
 * it. OnSearchChanged re-filters the rows whenever the search changes.
 */
using vim;
using UnityEngine;
using aux;
using ui.screens;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        const float checkCameraModificationInterval = 0.4f;
        /// <summary>
        /// Each countdown starts at a full interval, so the first comparison comes 0.4 s after the
        /// panel starts updating with a focused viewpoint.
        /// </summary>
        float cameraModificationCurrentTime = checkCameraModificationInterval;
        const float movementDelta = 0.002f;
        /// <summary>
        /// Runs every 0.4 s, and not while a camera fly is in progress. Once SceneHasBeenChanged is
        /// set, checking stops until focus resets it.
        /// </summary>
        void CheckCameraPosition()
        {
            // The countdown pauses during a camera fly, so the fly's intermediate poses are never
            // compared with the stored pose.
            if (FocusedViewPoint == null || Singleton<AdvancedCamera>.Instance.IsCoroutineRunning())
            {
                return;
            }
            cameraModificationCurrentTime -= Time.deltaTime;
            if (cameraModificationCurrentTime > 0)
            {
                return;
            }
            cameraModificationCurrentTime = checkCameraModificationInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged) || UnityHelpers.Camera3d == null)
            {
                return;
            }

            var cameraTransform = UnityHelpers.Camera3d.transform;
            var cameraData = FocusedViewPoint.RawData.camera;
            // A change above 0.002 on any axis of position or forward vector counts as a move.
            var movement = cameraTransform.position - cameraData.position.toUnity2();
            var rotation = cameraTransform.forward - cameraData.forward.toUnity2();
            // For example, a position difference of (0.001, 0, 0.003) counts as a move because of
            // z, while (0.001, 0.001, 0.001) does not.
            bool hasNonZeroMovement = Mathf.Abs(movement.x) > movementDelta ||
                Mathf.Abs(movement.y) > movementDelta ||
                Mathf.Abs(movement.z) > movementDelta;
            bool hasNonZeroRotation = Mathf.Abs(rotation.x) > movementDelta ||
                Mathf.Abs(rotation.y) > movementDelta ||
                Mathf.Abs(rotation.z) > movementDelta;

            if (hasNonZeroMovement || hasNonZeroRotation)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        const float checkSectionCutInterval = 0.4f;
        float sectionCutModificationCurrentTime = checkSectionCutInterval;
        /// <summary>
        /// The scene's section state is compared with the stored planes. A cube needs six planes,
        /// each matched to a live plane by normals within a dot of 0.97. A single cut needs one
        /// plane.
        /// </summary>
        void CheckSectionCut()
        {
            if (SceneBuilder2.Instance == null)
            {
                return;
            }
            if (FocusedViewPoint == null)
            {
                return;
            }
            sectionCutModificationCurrentTime -= Time.deltaTime;
            if (sectionCutModificationCurrentTime > 0)
            {
                return;
            }
            sectionCutModificationCurrentTime = checkSectionCutInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }
            bool isModified = false;
            int numberOfSections = FocusedViewPoint.planes.Count;
            bool isNowSectionCut = SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping;
            // This distinguishes a cube from a single plane and is consulted only when a section
            // is active.
            bool isNowSectionCute = SceneBuilder2.Instance.IsClippingCube;
            // A cut that appears where none was stored, or one that disappears where planes were
            // stored, counts as a change at once.
            isModified |= isNowSectionCut && numberOfSections == 0;
            isModified |= !isNowSectionCut && numberOfSections > 0;

            if (!isModified)
            {
                if (isNowSectionCut)
                {
                    if (isNowSectionCute)
                    {
                        if (numberOfSections != 6)
                        {
                            isModified = true;
                        }
                        else
                        {
                            var planes = SceneBuilder2.Instance.clippingBoxPlanes;
                            for (int i = 0; i < 6; i++)
                            {
                                if (isModified)
                                {
                                    break;
                                }
                                bool isPlaneFound = false;
                                var planeData = FocusedViewPoint.planes[i];
                                for (int j = 0; j < 6; j++)
                                {
                                    var plane = planes[j];
                                    // The stored normal is negated back and matched against live
                                    // box planes by a dot product above 0.97, about 14 degrees
                                    // apart. Every close live plane must equal the stored one, and
                                    // a stored plane with no close match is a change too.
                                    if (Vector3.Dot(-planeData.normal.toUnity2(), plane.normal) > 0.97f)
                                    {
                                        isPlaneFound = true;
                                        if (!IsTheSame(planeData, plane))
                                        {
                                            isModified = true;
                                            break;
                                        }
                                    }
                                }
                                if (!isPlaneFound)
                                {
                                    isModified = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        if (numberOfSections != 1)
                        {
                            isModified = true;
                        }
                        else
                        {
                            // In single-plane mode, the one stored plane is compared with the live
                            // clipping plane.
                            isModified |= !IsTheSame(FocusedViewPoint.planes[0], SceneBuilder2.Instance.ClippingPlane);
                        }
                    }
                }
            }

            if (isModified)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// The stored plane is negated back into Unity's convention before comparing. The tolerance
        /// is 0.005 per component and on distance.
        /// </summary>
        bool IsTheSame(SPlane vimPlane, Plane plane)
        {
            Vector3 unityNormal = -vimPlane.normal.toUnity2();
            float unityDistance = -vimPlane.dist;
            bool isTheSame = true;
            // For example, a live normal (0,0,1) with distance 2.003 matches a stored normal
            // (0,0,-1) with dist -2, while a distance of 2.006 does not.
            isTheSame &= Approximately(plane.normal.x, unityNormal.x);
            isTheSame &= Approximately(plane.normal.y, unityNormal.y);
            isTheSame &= Approximately(plane.normal.z, unityNormal.z);
            isTheSame &= Approximately(plane.distance, unityDistance);
            return isTheSame;
        }

        bool Approximately(float a, float b)
        {
            // The comparison is strict, so a difference of exactly 0.005 counts as a change.
            return Mathf.Abs(a - b) < 0.005;
        }

        const float checkCategoryVisibilityInterval = 0.4f;
        float categoryVisibilityModificationCurrentTime = checkCategoryVisibilityInterval;
        void CheckCategoryVisibility()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            categoryVisibilityModificationCurrentTime -= Time.deltaTime;
            if (categoryVisibilityModificationCurrentTime > 0)
            {
                return;
            }
            categoryVisibilityModificationCurrentTime = checkCategoryVisibilityInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }

            var categories = Singleton<LayersTable>.Instance.VisibilityGroup;
            var viewpointCategories = FocusedViewPoint.VisibilityGroup;
            // LayersTable decides whether the live visibility tree equals the one captured with
            // the viewpoint. Any mismatch marks the scene as changed.
            bool isModified = !Singleton<LayersTable>.Instance.CompareCategory(categories, viewpointCategories);
            if (isModified)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        const float checkFlyModeInterval = 0.4f;
        float flyModeModificationCurrentTime = checkFlyModeInterval;
        void CheckFlyMode()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            flyModeModificationCurrentTime -= Time.deltaTime;
            if (flyModeModificationCurrentTime > 0)
            {
                return;
            }
            flyModeModificationCurrentTime = checkFlyModeInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }

            // In walk mode a differing camera height also counts as a change. In fly mode only the
            // mode itself is compared.
            bool isModified = Singleton<FeaturesHlp>.Instance.FlyMode != FocusedViewPoint.FlyMode ||
                (!Singleton<FeaturesHlp>.Instance.FlyMode && !Mathf.Approximately(FocusedViewPoint.CameraHeight, Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight));
            if (isModified)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        const float checkSheetInterval = 0.4f;
        float sheetModificationCurrentTime = checkSheetInterval;
        /// <summary>
        /// A sheet or viewport id differing from the stored one counts as a change. With a sheet
        /// stored, so does the saved position lying more than 0.03 from the current plane.
        /// </summary>
        void CheckSheet()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }
            sheetModificationCurrentTime -= Time.deltaTime;
            if (sheetModificationCurrentTime > 0)
            {
                return;
            }
            sheetModificationCurrentTime = checkSheetInterval;
            if (FocusedViewPoint.VisualState.Has(ViewPointModel.VisualStateEnum.SceneHasBeenChanged))
            {
                return;
            }

            // With no active sheet both live ids become empty. A viewpoint without a stored sheet
            // then matches, while one with a stored sheet counts as changed.
            var ssheet = !Singleton<SceneSheet>.Instance.IsActive() ? null : Singleton<SceneSheet>.Instance.currentSSheet;
            var ssheetId = ssheet == null ? string.Empty : ssheet.guid;
            var viewPort = !Singleton<SceneSheet>.Instance.IsActive() ? null : Singleton<SceneSheet>.Instance.sheetPort;
            var viewPortId = viewPort == null ? string.Empty : viewPort.Id;
            // A null stored id is normalized to empty, so null and empty compare equal.
            var viewpointSSheetId = !string.IsNullOrEmpty(FocusedViewPoint.SheetId)
                ? FocusedViewPoint.SheetId
                : string.Empty;
            var viewpointViewPortId = !string.IsNullOrEmpty(FocusedViewPoint.SheetViewPortId)
                ? FocusedViewPoint.SheetViewPortId
                : string.Empty;
            bool isModified = ssheetId != viewpointSSheetId;
            isModified |= viewPortId != viewpointViewPortId;

            var plane = Singleton<SceneSheet>.Instance.GetPlane();
            var planePosition = FocusedViewPoint.SheetPosision;
            // The distance test runs only when both ids match and a sheet id is stored, so the
            // plane read above is used only then.
            if (!isModified && !string.IsNullOrEmpty(FocusedViewPoint.SheetId))
            {
                float distance = Mathf.Abs(plane.GetDistanceToPoint(planePosition));
                // The threshold is 0.03. For example, a stored position 0.05 off the current plane
                // flags a change, and one 0.02 off does not.
                isModified |= distance > (0.001f * 30);
            }

            if (isModified)
            {
                FocusedViewPoint.VisualState |= ViewPointModel.VisualStateEnum.SceneHasBeenChanged;
            }
        }

        /// <summary>
        /// Rebuilds visibility for every model against the search, then re-lays out the rows.
        /// </summary>
        void OnSearchChanged()
        {
            // Every model is re-tested, including those already shown. Order is not reassigned
            // here, so the key ShowElement and HideElement use stays stable.
            foreach (var item in viewPoints)
            {
                bool passFilter = search.PassFilter(item.Value);
                if (!passFilter)
                {
                    // HideElement also releases the row view of a model that no longer passes.
                    HideElement(item.Value);
                }
                else
                {
                    ShowElement(item.Value);
                }
            }
            // Refresh also updates the empty message, which switches to the no-matches text while
            // the search box holds a term.
            Refresh();
        }
    }
}
