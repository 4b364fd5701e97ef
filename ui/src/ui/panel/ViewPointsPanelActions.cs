/*
 * Implements the panel's editing actions: adding a viewpoint from the current camera, section,
 * sheet, layers and fly mode; recapturing the focused one; renaming; choosing home; and batch
 * deleting. Each project write sits between ActivateProgressIndicator and
 * DeactivateProgressIndicator, which only swap the list's empty message. On add, the local
 * collections change first and RemoveElement rolls them back if the project rejects the write. On
 * rename, the title set changes only after a successful save, and on delete, models are removed
 * only as the project reports them. ReorderElements has to run after names or membership change,
 * before Refresh lays out rows.
 */
using System;
using vim;
using System.Collections.Generic;
using UnityEngine;
using aux;
using ralveto;
using amazon.lib;
using ui.common;
using ui.screens;
using Vector3 = UnityEngine.Vector3;

namespace ui.panel
{
    public sealed partial class ViewPointsPanel : PanelChild
    {
        /// <summary>
        /// The type filter is switched to show user viewpoints, so the new entry is not filtered
        /// out of view.
        /// </summary>
        public ViewPointModel AddViewPoint()
        {
            // This is set before ReorderElements calls search.PassFilter, because filtersToolbar
            // is one of the requests connected to the search.
            filtersToolbar.FilterByTypeSilence = ViewPointsFilter.FilterByTypeEnum.Evvirel;

            // The record gets a fresh GUID in format N (32 hex digits, no hyphens), an
            // itemPosition equal to the current count, and the first free title. For example, with
            // three viewpoints and the default title taken, it gets itemPosition 3 and the default
            // title followed by " 001".
            SViewPoint data = new SViewPoint()
            {
                name = GenerateNewName(string.Empty),
                guid = Guid.NewGuid().ToString("N"),
                viewType = SViewPoint.ViewType.Internal,
                camera = new CameraTransform()
                {
                    type = CameraTransform.CameraType.Perspective,
                },
                itemPosition = viewPoints.Count,
                changedByUser = true
            };
            // The camera record filled here is what FlyCamera later replays and what
            // CheckCameraPosition compares the live camera against.
            UnityHelpers.UpdateCameraTransform(data.camera);

            // Section planes and sheet fields are captured only while clipping is on in section
            // mode. Otherwise they keep whatever a new SViewPoint holds.
            if (SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
            {
                // A clipping cube stores every box plane, which is the six-plane form that
                // CheckSectionCut and ApplySectionCut expect. A single clipping plane stores one.
                if (SceneBuilder2.Instance.IsClippingCube)
                {
                    var planes = SceneBuilder2.Instance.clippingBoxPlanes;
                    var list = new List<SPlane>();
                    foreach (var unityPlane in planes)
                    {
                        var plane = new SPlane();
                        // Normals and distances are negated when stored. CheckSectionCut and
                        // ApplySectionCut negate them back.
                        plane.normal = (-unityPlane.normal).ToVimVector3();
                        plane.dist = -unityPlane.distance;
                        list.Add(plane);
                    }
                    data.sections = new SSections()
                    {
                        planes = list,
                    };
                }
                else
                {
                    var plane = new SPlane();
                    // Multiplying by -1 applies the same negation as the cube branch, so single
                    // and cube planes share one stored convention.
                    plane.normal = (SceneBuilder2.Instance.ClippingPlane.normal * -1).ToVimVector3();
                    plane.dist = -SceneBuilder2.Instance.ClippingPlane.distance;
                    data.sections = new SSections()
                    {
                        planes = new List<SPlane>()
                                {
                                    plane,
                                }
                    };
                }

                // Sheet data is stored only when a section is active. Without a section the sheet
                // fields keep their defaults.
                if (Singleton<SceneSheet>.Instance.IsActive())
                {
                    var ssheet = Singleton<SceneSheet>.Instance.currentSSheet;
                    var viewPort = Singleton<SceneSheet>.Instance.sheetPort;
                    data.sheetGuid = ssheet.guid;
                    data.sheetViewPortId = viewPort.Id;
                    // The sheet container's position is stored so that CheckSheet can later
                    // measure how far the current sheet plane lies from it.
                    data.sheetPosition = Singleton<SceneSheet>.Instance.GetSheetContainer().position.ToVimVector3();
                }
                else
                {
                    data.sheetGuid = string.Empty;
                    data.sheetViewPortId = string.Empty;
                    data.sheetPosition = new vim.Vector3();
                }
            }
            // Layer visibility, walk mode and camera height are captured whether or not a section
            // is active. walkMode holds the inverse of the current fly mode.
            data.visibilityRoot = Singleton<LayersTable>.Instance.VisibilityGroup;
            data.walkMode = !Singleton<FeaturesHlp>.Instance.FlyMode;
            data.cameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            // Focus is set before reordering and syncing. SyncViewPoint may remove the model again
            // when the project rejects the add.
            ViewPointModel model = CreateViewPoint(null, data);
            FocusedViewPoint = model;
            ReorderElements();
            SyncViewPoint(model);
            // Scrolls to the new row at 48 px per row, so that its view exists before title
            // editing starts.
            float scroll = model.Order * 48f;
            // areaHeight is set from the filtered count before scrolling, so the content height
            // already includes the new row. For example, 5 visible rows give 240 px, and a new row
            // with Order 4 scrolls to 192.
            scrollView.areaHeight = 48f * filteredElements.Count;
            scrollView.setVerticalScrollPosition(scroll);
            if (IsPanelVisible)
            {
                Refresh(scroll);
                // model.View is null when Refresh did not paint this row inside its visible
                // window, for instance after SyncViewPoint removed the model again.
                if (model.View != null)
                {
                    model.View.StartEditTitle();
                }
                else
                {
                    Debug.LogError("model.View == null");
                }
            }
            // The model is returned even when SyncViewPoint removed it, so a caller can't assume
            // it is still in viewPoints.
            return model;
        }

        /// <summary>
        /// Creates the viewpoint in the project. On failure the user sees an error and the local
        /// model is removed again.
        /// </summary>
        void SyncViewPoint(ViewPointModel model)
        {
            // A null model here comes from CreateViewPoint refusing the data.
            if (model == null)
            {
                return;
            }
            try
            {
                var project = LoadedProject.Instance;
                if (project == null)
                {
                    return;
                }
                ActivateProgressIndicator();
                // The project receives a one-element name list together with the raw data. A null
                // result means it did not create the viewpoint.
                model.PViewPoint = project.Prj4_AddUserViewPoint(new List<string>(1) { model.Name }, model.RawData);
                DeactivateProgressIndicator();
                if (model.PViewPoint == null)
                {
                    var msg = string.Format(UserText.ErrorWhileAddingViepoint, model.Name);
                    Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                    // Refresh follows the removal so that the row laid out after ReorderElements
                    // in AddViewPoint disappears from the list.
                    RemoveElement(model);
                    Refresh();
                }
            }
            catch (Exception ex)
            {
                // The exception path mirrors the null-result path and also restores the empty
                // message that the throw skipped.
                DeactivateProgressIndicator();
                Debug.LogException(ex);
                var msg = string.Format(UserText.ErrorWhileAddingViepoint, model.Name);
                Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                RemoveElement(model);
                Refresh();
            }
        }

        /// <summary>
        /// Appends a three-digit counter until the name is free, for example "Name 001", "Name
        /// 002". An empty input starts from the default title.
        /// </summary>
        string GenerateNewName(string input)
        {
            string rawName = string.IsNullOrEmpty(input) ? UserText.DefaultViewpointTitle : input;
            string name = rawName;
            int count = 0;
            // The input itself is tried first, so a free name comes back unchanged. With "View"
            // and "View 001" taken, count reaches 2 and "View 002" is returned. Counts above 999
            // simply print more digits.
            while (!IsTitleValid(name))
            {
                name = string.Format("{0} {1:000}", rawName, ++count);
            }
            return name;
        }

        bool IsTitleValid(string title)
        {
            // The HashSet uses the default ordinal string comparer, so titles that differ only in
            // case count as different names.
            return !viewPointTitles.Contains(title);
        }

        /// <summary>
        /// Recaptures the camera, section planes, sheet, layers, fly mode and height into the
        /// focused viewpoint. It is saved only when the project reports a change.
        /// </summary>
        void UpdateViewPoint()
        {
            if (FocusedViewPoint == null)
            {
                return;
            }

            var tempNode = FocusedViewPoint.RawData;
            UnityHelpers.UpdateCameraTransform(tempNode.camera);

            // Unlike AddViewPoint, this tolerates a missing SceneBuilder2. With no section active
            // it stores an empty plane list, so the viewpoint loses any earlier cut.
            if (SceneBuilder2.Instance != null && SceneBuilder2.Instance.Clipping && SceneBuilder2.Instance.IsSectionClipping)
            {
                if (SceneBuilder2.Instance.IsClippingCube)
                {
                    var planes = SceneBuilder2.Instance.clippingBoxPlanes;
                    var list = new List<SPlane>();
                    foreach (var unityPlane in planes)
                    {
                        var plane = new SPlane();
                        plane.normal = (-unityPlane.normal).ToVimVector3();
                        plane.dist = -unityPlane.distance;
                        list.Add(plane);
                    }
                    FocusedViewPoint.planes = list;
                }
                else
                {
                    var plane = new SPlane();
                    plane.normal = (SceneBuilder2.Instance.ClippingPlane.normal * -1).ToVimVector3();
                    plane.dist = -SceneBuilder2.Instance.ClippingPlane.distance;
                    FocusedViewPoint.planes = new List<SPlane>()
                    {
                        plane,
                    };
                }
            }
            else
            {
                FocusedViewPoint.planes = new List<SPlane>();
            }

            // Here the sheet is captured independently of the section, whereas AddViewPoint
            // records it only inside the section branch.
            if (Singleton<SceneSheet>.Instance.IsActive())
            {
                FocusedViewPoint.SheetId = Singleton<SceneSheet>.Instance.currentSSheet.guid;
                FocusedViewPoint.SheetViewPortId = Singleton<SceneSheet>.Instance.sheetPort.Id;
                FocusedViewPoint.SheetPosision = Singleton<SceneSheet>.Instance.GetSheetContainer().position;
            }
            else
            {
                FocusedViewPoint.SheetId = string.Empty;
                FocusedViewPoint.SheetViewPortId = string.Empty;
                FocusedViewPoint.SheetPosision = Vector3.zero;
            }
            FocusedViewPoint.VisibilityGroup = Singleton<LayersTable>.Instance.VisibilityGroup;
            // FlyMode is stored as is here, while AddViewPoint writes the inverse into
            // data.walkMode.
            FocusedViewPoint.FlyMode = Singleton<FeaturesHlp>.Instance.FlyMode;
            FocusedViewPoint.CameraHeight = Singleton<SettingsService>.Instance.CurrentSettings.CameraHeight;

            try
            {
                // The recaptured data is handed to the project document, and its IsChanged decides
                // whether anything is written. An unchanged capture makes no save and shows no
                // progress message.
                FocusedViewPoint.PViewPoint.sViewPoint = FocusedViewPoint.RawData;
                if (FocusedViewPoint.PViewPoint.IsChanged())
                {
                    ActivateProgressIndicator();
                    bool saveResult = FocusedViewPoint.PViewPoint.SaveChanges();
                    DeactivateProgressIndicator();
                    if (!saveResult)
                    {
                        var msg = string.Format(UserText.ErrorWhileChangingViepoint, FocusedViewPoint.Name);
                        Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DeactivateProgressIndicator();
                // Exceptions are only logged. No message box is shown on this path.
                Debug.LogException(ex);
            }
        }

        void UpdateTitle(ViewPointModel model, string oldTitle)
        {
            if (model == null)
            {
                return;
            }

            try
            {
                // This is called from the ChangeName handler after model.Name already holds the
                // unique new name. oldTitle is the name before the rename.
                model.PViewPoint.sViewPoint = model.RawData;
                if (model.PViewPoint.IsChanged())
                {
                    Statistics.AddStat(StatActionType.UpdateViewpoint);
                    ActivateProgressIndicator();
                    bool saveResult = model.PViewPoint.SaveChanges();
                    DeactivateProgressIndicator();
                    if (!saveResult)
                    {
                        var msg = string.Format(UserText.ErrorWhileChangingViepoint, model.Name);
                        Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                        return;
                    }
                    // The title set is updated only after the save succeeds. A failed save leaves
                    // the old title reserved.
                    viewPointTitles.Remove(oldTitle);
                    viewPointTitles.Add(model.Name);
                    // A rename can change the name tie-break among equal itemPositions, so rows
                    // are reordered and the view scrolls to the row's new Order at 48 px per row.
                    ReorderElements();
                    if (IsPanelVisible)
                    {
                        float scroll = model.Order * 48f;
                        scrollView.setVerticalScrollPosition(scroll);
                        Refresh(scroll);
                    }
                }
            }
            catch (Exception ex)
            {
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }
        }

        void SetHomeViewPoint()
        {
            // The private HomeViewPoint setter does the project write. UpdateActionToolBar keeps
            // this button passive without a focus or when the focus is already home.
            HomeViewPoint = FocusedViewPoint;
        }

        /// <summary>
        /// Does nothing when nothing is selected. Otherwise it asks for confirmation with the
        /// selected count before deleting.
        /// </summary>
        void DeleteViewPoints()
        {
            if (multipleSelectedElements.Count == 0)
            {
                return;
            }
            var title = string.Format(UserText.reallyDeleteGroup,
                multipleSelectedElements.Count);
            // The confirmation calls the bool overload with the user's answer.
            Singleton<MessageBoxWindow>.Instance.ShowConfirmation(title, DeleteViewPoints);
        }

        void DeleteViewPoints(bool ok)
        {
            if (!ok)
            {
                return;
            }
            try
            {
                // Runs when the batch removal completes. It removes each returned item, and
                // returns to the common view unless the result is an error other than Denied or
                // NotFound and items are still selected.
                Action<ResultInfo, List<Project.IDocument>> action = (info, deletedItems) =>
                {
                    DeactivateProgressIndicator();
                    Result result = info.res;
                    if (deletedItems == null)
                    {
                        // A null list means the whole batch failed. The panel stays in delete view
                        // with the same selection, and only an error is shown.
                        int deleteElementsCount = multipleSelectedElements.Count;
                        Debug.LogError("Result of deleting " + deleteElementsCount + " element is " + info);
                        var msg = string.Format(UserText.ErrorWhileDeletingViepoints, deleteElementsCount);
                        Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                        return;
                    }
                    foreach (var item in deletedItems)
                    {
                        var guid = item.UUID;
                        ViewPointModel model;
                        if (!viewPoints.TryGetValue(guid, out model))
                        {
                            Debug.LogError("Can't find deleted viewpoint, guid: " + guid);
                            continue;
                        }
                        // RemoveElement also drops the guid from multipleSelectedElements, so
                        // afterwards the selection holds only the items that were not deleted.
                        RemoveElement(model);
                    }
                    Refresh();

                    // For example, with 5 selected and 3 returned, 2 stay selected. A Denied
                    // result still switches to the common view, which clears them, while any other
                    // error keeps delete view open and reports those 2.
                    if ((result != Result.Ok) && (result != Result.Denied) && (result != Result.NotFound))
                    {
                        Debug.LogError("Result of deleting " + FocusedViewPoint.Name + " is " + result);
                        int deleteElementsCount = multipleSelectedElements.Count;
                        if (deleteElementsCount != 0)
                        {
                            var msg = string.Format(UserText.ErrorWhileDeletingViepoints, deleteElementsCount);
                            Singleton<MessageBoxWindow>.Instance.ShowError(msg);
                            return;
                        }
                    }

                    VisualState = VisualStateEnum.CommonView;
                };

                ActivateProgressIndicator();
                var project = LoadedProject.Instance;
                if (project == null)
                {
                    DeactivateProgressIndicator();
                    return;
                }

                // GUIDs with no local model are skipped, so the batch holds only known viewpoints.
                var list = new List<Project.IDocument>(multipleSelectedElements.Count);
                // selectedModel is reused across iterations and only serves as the out target of
                // each lookup.
                ViewPointModel selectedModel = null;
                foreach (var guid in multipleSelectedElements)
                {
                    if (!viewPoints.TryGetValue(guid, out selectedModel))
                    {
                        continue;
                    }
                    list.Add(selectedModel.PViewPoint);
                }

                // Completion arrives through the callback, which also resets the empty message set
                // by ActivateProgressIndicator above.
                project.RemoveBatch(list, action);
            }
            catch (Exception ex)
            {
                DeactivateProgressIndicator();
                Debug.LogException(ex);
            }
        }

        void OnCloseButton()
        {
            FireClosed();
        }
    }
}
