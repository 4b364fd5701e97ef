/*
 * Applies a stored viewpoint to the scene. Focus moves to it, the camera flies to its pose, its
 * planes become a clipping cube, a single plane or no clipping, and layer visibility, fly mode and
 * camera height follow it. Stored camera vectors and planes are first mapped through the scene
 * transform from the viewpoint's project document, or through identity when it has none. Two debug
 * helpers write a visibility tree to the log, indented one space per level.
 */
using System;
using vim;
using UnityEngine;
using aux;
using ralveto;
using ui.screens;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        /// <summary>
        /// Shift or Control clicks leave the camera alone. Otherwise the viewpoint gets focus, and
        /// its camera and section are applied through its scene transform, with identity when there
        /// is none.
        /// </summary>
        void OnViewPointAction(ViewPointModel model, EventModifiers modifiers, bool doesChangePositionImmediately)
        {
            if (model.RawData == null)
            {
                return;
            }
            if (modifiers.Has(EventModifiers.Shift) || modifiers.Has(EventModifiers.Control))
            {
                return;
            }

            // Focus is set first, even when it already is this model, so SceneHasBeenChanged is
            // cleared before the new camera and cut are applied. The trackers then compare against
            // a fresh state.
            FocusedViewPoint = model;
            var sceneTransform = model.PViewPoint.transform != null
                ? model.PViewPoint.transform.toUnity2()
                : Matrix4x4.identity;
            // The kScale setter passes true here, so a debug re-open moves the camera without an
            // animated fly.
            FlyCamera(model.RawData.camera, sceneTransform, doesChangePositionImmediately);
            ApplySectionCut(model, sceneTransform);

            Singleton<LayersTable>.Instance.SetSceneVisibility(model.VisibilityGroup);
            // Fly mode is set before the next line reads it back to choose between the user's
            // height and the stored one.
            Singleton<FeaturesHlp>.Instance.FlyMode = model.FlyMode;
            // Fly mode restores the height the user last chose. Walk mode uses the viewpoint's
            // stored height.
            Singleton<SettingsService>.Instance.CurrentSettings.CameraHeightSilence = Singleton<FeaturesHlp>.Instance.FlyMode ? CameraHeightSetByUser : model.CameraHeight;
            Singleton<ObjectHighlighter>.Instance.RemoveHighlighting();
        }

        void ApplySectionCut(ViewPointModel model, Matrix4x4 sceneTransform)
        {
            // Six planes are paired by near-parallel normals, absolute dot above 0.8. Only when
            // all six pair up into three pairs is the section cube applied, with kScale added to
            // each distance.
            if (model.planes.Count == 6)
            {
                var clippingPlanes = model.planes;
                var equalPlaneIndices = new System.Collections.Generic.List<int>(6);
                for (int i = 0; i < 6; i++)
                {
                    if (equalPlaneIndices.Contains(i))
                    {
                        continue;
                    }
                    var rawPlane1 = clippingPlanes[i];
                    for (int j = 0; j < 6; j++)
                    {
                        if (j == i)
                        {
                            continue;
                        }
                        if (Mathf.Abs(Vector3.Dot(rawPlane1.normal.ToV3(), clippingPlanes[j].normal.ToV3())) > 0.8f)
                        {
                            // Both partners are recorded, and the Contains check skips the later
                            // one. For an axis-aligned box stored as +X, -X, +Y, -Y, +Z, -Z, the
                            // pairs are (0,1), (2,3), (4,5), giving the list 0,1,2,3,4,5.
                            equalPlaneIndices.Add(i);
                            equalPlaneIndices.Add(j);
                            break;
                        }
                    }
                }
                var cuttedPlanes = new System.Collections.Generic.List<Vector3>();
                var distances = new System.Collections.Generic.List<float>();
                foreach (var rawPlane in clippingPlanes)
                {
                    float distance;
                    // Every stored plane is mapped by the scene transform, which returns the new
                    // normal and yields the new distance. All six are transformed even when
                    // pairing later fails.
                    cuttedPlanes.Add(sceneTransform.transformSectionPlane(rawPlane, out distance));
                    distances.Add(distance);
                }
                if (equalPlaneIndices.Count == 6)
                {
                    float adjustment = kScale;
                    distances[equalPlaneIndices[0]] += adjustment;
                    distances[equalPlaneIndices[1]] += adjustment;
                    distances[equalPlaneIndices[2]] += adjustment;
                    distances[equalPlaneIndices[3]] += adjustment;
                    distances[equalPlaneIndices[4]] += adjustment;
                    distances[equalPlaneIndices[5]] += adjustment;
                    // Logs the stored planes, then the transformed and adjusted ones in pair
                    // order.
                    Debug.LogFormat(string.Concat("_____________ set section ___________",
                        "\nplane 1, n: {0} d: {1}",
                        "\nplane 2, n: {2} d: {3}",
                        "\nplane 3, n: {4} d: {5}",
                        "\nplane 4, n: {6} d: {7}",
                        "\nplane 5, n: {8} d: {9}",
                        "\nplane 6, n: {10} d: {11}"),
                        clippingPlanes[0].normal.ToV3(), clippingPlanes[0].dist,
                        clippingPlanes[1].normal.ToV3(), clippingPlanes[1].dist,
                        clippingPlanes[2].normal.ToV3(), clippingPlanes[2].dist,
                        clippingPlanes[3].normal.ToV3(), clippingPlanes[3].dist,
                        clippingPlanes[4].normal.ToV3(), clippingPlanes[4].dist,
                        clippingPlanes[5].normal.ToV3(), clippingPlanes[5].dist);
                    Debug.LogFormat(string.Concat("_____________ transformed ___________",
                        "\nplane 1, n: {0} d: {1}",
                        "\nplane 2, n: {2} d: {3}",
                        "\nplane 3, n: {4} d: {5}",
                        "\nplane 4, n: {6} d: {7}",
                        "\nplane 5, n: {8} d: {9}",
                        "\nplane 6, n: {10} d: {11}"),
                        cuttedPlanes[equalPlaneIndices[0]], distances[equalPlaneIndices[0]],
                        cuttedPlanes[equalPlaneIndices[1]], distances[equalPlaneIndices[1]],
                        cuttedPlanes[equalPlaneIndices[2]], distances[equalPlaneIndices[2]],
                        cuttedPlanes[equalPlaneIndices[3]], distances[equalPlaneIndices[3]],
                        cuttedPlanes[equalPlaneIndices[4]], distances[equalPlaneIndices[4]],
                        cuttedPlanes[equalPlaneIndices[5]], distances[equalPlaneIndices[5]]);
                    // Each pair contributes a normal from its first plane and both distances.
                    // Every value is negated back into Unity's sign convention, and the partner
                    // plane supplies only a distance.
                    Singleton<SectionCube>.Instance.SetSectionCube(
                        -cuttedPlanes[equalPlaneIndices[0]], -distances[equalPlaneIndices[0]],
                        -distances[equalPlaneIndices[1]], -cuttedPlanes[equalPlaneIndices[2]],
                        -distances[equalPlaneIndices[2]], -distances[equalPlaneIndices[3]],
                        -cuttedPlanes[equalPlaneIndices[4]], -distances[equalPlaneIndices[4]],
                        -distances[equalPlaneIndices[5]]);
                }
                else
                {
                    // With unpaired faces, SetSectionCube is not called, so the cube keeps its
                    // previous state and only the error is logged.
                    Debug.LogError("invalid cut form");
                }
                // The sheet is cleared for every six-plane viewpoint, whether or not the cube was
                // set.
                Singleton<SectionCut>.Instance.ClearSheet();
            }
            else if (model.planes.Count == 1)
            {
                var rawPlane = model.planes[0];
                float distance;
                // The single plane is mapped like the cube planes and then negated to undo the
                // stored convention.
                var normal = sceneTransform.transformSectionPlane(rawPlane, out distance);

                //apply single plane
                var plane = new Plane(-normal, -distance);
                Singleton<SectionCut>.Instance.SetSectionPlane(plane, Vector3.zero);

                bool updateSheet = false;
                var sheet = SheetsHelper.GetSheetDocByUnknownId(model.SheetId);
                if (sheet != null && sheet.sheet != null)
                {
                    var viewPort = sheet.sheet.GetViewPort(model.SheetViewPortId);
                    if (viewPort != null)
                    {
                        // The sheet is placed at the position captured by AddViewPoint or
                        // UpdateViewPoint.
                        Singleton<SceneSheet>.Instance.SetSheet(sheet, viewPort,
                            model.SheetPosision);
                        updateSheet = true;
                    }
                }
                // The sheet is cleared when the stored sheet or its viewport cannot be found.
                if (!updateSheet)
                {
                    Singleton<SectionCut>.Instance.ClearSheet();
                }
            }
            else
            {
                // With no planes stored, clipping is turned off and any sheet is cleared.
                if (SceneBuilder2.Instance != null)
                {
                    // Plane counts from 2 to 5 also land in this branch and turn clipping off.
                    SceneBuilder2.Instance.DisableClipping();
                }
                Singleton<SectionCut>.Instance.ClearSheet();
            }
        }

        void FlyCamera(CameraTransform data, Matrix4x4 transform, bool immediately)
        {
            // Position is mapped as a point, so the transform's translation applies; forward and
            // up are mapped as directions, which ignore it. For example, a pure translation by
            // (10,0,0) turns position (1,2,3) into (11,2,3) and leaves forward unchanged.
            Vector3 position = data.position.toUnity2();
            Vector3 forward = data.forward.toUnity2();
            Vector3 up = data.up.toUnity2();
            forward = transform.MultiplyVector(forward);
            up = transform.MultiplyVector(up);
            position = transform.MultiplyPoint(position);
            Singleton<AdvancedCamera>.Instance.FlyCamera(position, forward, up, immediately);
        }

        void DumpVisibility(VisGroup root)
        {
            // A null root logs "empty" under the header with two leading spaces.
            string str = "visibility:\n";
            string tabs = "  ";
            if (root == null)
            {
                str += tabs + "empty";
            }
            else
            {
                str += DumpVisibility(root, tabs.Length);
            }
            Debug.Log(str);
        }

        string DumpVisibility(VisGroup item, int indent)
        {
            if (item == null)
            {
                return string.Empty;
            }
            // Each line shows name, type, flags and child count. Indent starts at 2 spaces for the
            // root and grows by one space per level.
            string str = string.Format("{0}{1} ({2}): {3}, number of chilren - {4}\n",
                new string(' ', indent), item.name, item.type, item.flags, item.childs == null ? 0 : item.childs.Count);
            if (item.childs == null)
            {
                return str;
            }
            foreach (var child in item.childs)
            {
                str += DumpVisibility(child, indent + 1);
            }
            return str;
        }
    }
}
