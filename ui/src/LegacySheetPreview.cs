/*
 * Shows a sheet as a tiled image by passing view calls on to a tiles controller and a tiled image
 * holder. Input coordinates are flipped on the way in: zoom centers as ui3ScreenHeight minus y,
 * normalized positions as 1 minus y, and drag deltas by negating y. Refresh opens a tiled image
 * descriptor through vim.MiscFilesAPI, keeps it until Clear or the next successful Refresh, and
 * hands it to the controller. An old-format warning is shown at most once per loaded project,
 * since Start resets its flag on every project change.
 */
using iGUI;
using System;
using UnityEngine;
using aux;
using UnityEngine.UI;
using ralveto;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

public class LegacySheetPreview : MonoBehaviour, IBasicSheetView
{

								[SerializeField]
								private iGUIElement container;
								[SerializeField]
								private TilesControllerImpl tilesController;
								[SerializeField]
								private TiledImageHolder tiledImageHolder;


								/// <summary>
								/// Set when the old-format warning is shown and cleared in Start's
								/// project-change handler.
								/// </summary>
								private bool userSeenWarningOfOldSheetFormat;

								/// <summary>
								/// The open descriptor, owned here: closed by Clear or when Refresh
								/// replaces it, and null when nothing is open.
								/// </summary>
								private vim.TiledImage tiledImageDescriptor;

								/// <summary>
								/// The callback is stored on the tiles controller itself, so
								/// assigning it replaces whatever the controller held.
								/// </summary>
								public Action OnPositionChanged
								{
																get { return tilesController.OnPositionChanged; }
																set { tilesController.OnPositionChanged = value; }
								}

								public bool IsPDVF()
								{
																return false;
								}

								/// <summary>
								/// Setting it also switches gestures on the image holder, so a
								/// hidden preview stops taking gestures.
								/// </summary>
								public bool Visible
								{
																get { return container.enabled; }
																set
																{
																								container.enabled = value;
																								ToggleGestures(value);
																}
								}

								public string SheetPath
								{
																get { return tiledImageDescriptor == null ? null : tiledImageDescriptor.Name; }
								}

								private void Start()
								{
																LoadedProject.OnProjectWasChanged += ((ralveto.Project proj) =>
																								{
																																userSeenWarningOfOldSheetFormat = false;
																								});
								}

								public void FitToScreen(Rect fitRect)
								{
																tilesController.FitToScreen(fitRect);
								}

								public bool BlockMouseDown(Vector2 mouse)
								{
																return false;
								}

								/// <summary>
								/// Returning true claims the event; mouse-down, click and
								/// double-click have no other effect here.
								/// </summary>
								public bool OnMouseDown(Vector2 mouse)
								{
																return true;
								}

								public bool Click(Vector2 mouse)
								{
																return true;
								}

								public bool DoubleClick(Vector2 mouse)
								{
																return true;
								}

								public bool Press(Vector2 mouse)
								{
																CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
																return true;    // block that event to pass to iGUI, but we dont need to drag controls for now...
								}

								public bool Hover(Vector2 mouse)
								{
																CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
																return true;
								}

								/// <summary>
								/// Example with ui3ScreenHeight 1080: a center at y 200 becomes
								/// 880. Gesture zoom goes to the image holder, while wheel zoom
								/// below goes to the controller.
								/// </summary>
								public bool ZoomGesture(Vector2 center, float value)
								{
																center.y = UnityHelpers.ui3ScreenHeight - center.y;
																tiledImageHolder.ZoomBy(value, center);
																return true;
								}

								public bool ZoomWheel(Vector2 center, float value)
								{
																center.y = UnityHelpers.ui3ScreenHeight - center.y;
																tilesController.StandAloneZoomOn(value, center);
																return true;
								}

								public bool DragStart(Vector2 mouseFrom, Vector2 delta)
								{
																CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
																Drag(mouseFrom, delta);
																return true;
								}

								/// <summary>
								/// Negating y makes vertical movement run opposite to the input
								/// delta; the move is closed by FinishDrag through EndMove.
								/// </summary>
								public void Drag(Vector2 mouseFrom, Vector2 delta)
								{
																delta.y = -delta.y;
																tiledImageHolder.MoveBy(delta);
								}

								public void FinishDrag()
								{
																tiledImageHolder.EndMove();
								}

								/// <summary>
								/// pos is normalized, so y 0.25 becomes 0.75; the animation runs as
								/// a coroutine on this component.
								/// </summary>
								public void MoveToPosition(Vector2 pos, float rightMargin)
								{
																pos.y = 1 - pos.y;
																StartCoroutine(tilesController.MoveTilesWithAnimation(pos, rightMargin));
								}

								/// <summary>
								/// Zoom saving has no effect in this view; both calls are accepted
								/// and ignored.
								/// </summary>
								public void SaveZoom()
								{
								}

								public void RestoreZoom()
								{
								}

								/// <summary>
								/// Only the rect's center is used, so its size has no effect on
								/// zoom here.
								/// </summary>
								public void FocusOnRect(Rect rect)
								{
																Vector2 center = rect.center;
																center.y = 1 - center.y;
																tilesController.MoveSheet(center);
								}

								/// <summary>
								/// The controller is closed even when no descriptor is open, and
								/// the descriptor is nulled so a repeated Clear skips it.
								/// </summary>
								public void Clear()
								{
																tilesController.Close();
																if (tiledImageDescriptor != null)
																{
																								tiledImageDescriptor.Close();
																								tiledImageDescriptor = null;
																}
								}

								/// <summary>
								/// A null document or sheet only logs, and a failed open returns
								/// early, so in both cases the previous descriptor and controller
								/// state stay as they were. A pos of exactly zero means no start
								/// position; otherwise pos (0.2, 0.3) with scale 2 gives start
								/// (0.2, 0.7, 2).
								/// </summary>
								public void Refresh(string sheetPath, MySheetTiles sheetDoc, Vector2 pos, float scale)
								{
																if(sheetDoc == null || sheetDoc.sheet == null)
																{
																								Debug.LogError("sheet is wrong");
																								return;
																}
																vim.SSheet sheetMeta = sheetDoc.sheet;

																// The new descriptor is opened first and any previously
																// open one is closed only once that succeeds, so only
																// one is held afterwards.
																vim.TiledImage newDescriptor = vim.MiscFilesAPI.Instance.OpenTiledImage(sheetPath);

																if(newDescriptor == null)
																{
																								return;
																}

																if (tiledImageDescriptor != null)
																{
																								tiledImageDescriptor.Close();
																								tiledImageDescriptor = null;
																}

																tiledImageDescriptor = newDescriptor;

																if (pos != Vector2.zero)
																{
																								Vector3 start = new Vector3(pos.x, 1 - pos.y, scale);

																								tilesController.OpenSheet(tiledImageDescriptor, start, sheetMeta.guid);
																}
																else
																{
																								tilesController.OpenSheet(tiledImageDescriptor, sheetMeta.guid);
																}

																CheckForOldFormatWarning(sheetMeta);
								}

								/// <summary>
								/// Old format is detected by a zero cropBoxScale on the first
								/// viewport; a null or empty viewport list never warns.
								/// </summary>
								private void CheckForOldFormatWarning(vim.SSheet sheet)
								{
																if (!userSeenWarningOfOldSheetFormat
																								&& sheet.viewPorts != null && sheet.viewPorts.Count > 0
																								&& sheet.viewPorts[0].cropBoxScale == 0)
																{
																								userSeenWarningOfOldSheetFormat = true;
																								Trace.Warning(UserText.oldSheetFormatWarning);
																}
								}

								public void ToggleGestures(bool state)
								{
																// Unity's bool test also skips a destroyed holder.
																if (tiledImageHolder)
																{
																								tiledImageHolder.EnableGestures(state);
																}
								}
								public void ZoomIn()
								{
																// Buttons zoom by a fixed step of 0.3, around the
																// screen center.
																tilesController.StandAloneZoomOn(0.3f, new Vector2(UnityHelpers.ui3ScreenWidth / 2, UnityHelpers.ui3ScreenHeight / 2));
								}

								public void ZoomOut()
								{
																tilesController.StandAloneZoomOn(-0.3f, new Vector2(UnityHelpers.ui3ScreenWidth / 2, UnityHelpers.ui3ScreenHeight / 2));
								}

								public Vector2 TransformScreenPositionToSheetPosition(Vector2 screenPosition)
								{
																return tilesController.TransformScreenPositionToSheetPosition(screenPosition);
								}

								public Vector3 GetSheetParams()
								{
																return tilesController.GetCurrentSheetParams();
								}

								public Rect GetSheetRect()
								{
																return tilesController.GetSheetRect();
								}

								public float GetPointsWidth()
								{
																return tilesController.GetPointsWidth();
								}

								public Vector2 GetPixelSize()
								{
																return tilesController.GetPixelSize();
								}
}
