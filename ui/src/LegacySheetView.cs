/*
 * Adapts a LegacySheetPreview to ISheetView, passing almost every call straight through. It adds
 * its own container to visibility, raises OnDoubleClick before forwarding double-clicks, remembers
 * a right margin for animated moves, and keeps a stack of ISheetControl markup containers. Awake
 * routes the preview's position callback into SheetPositionUpdated, so only the most recently
 * added container hears of sheet movement.
 */
using System;
using System.Collections.Generic;
using iGUI;
using UnityEngine;

public class LegacySheetView : MonoBehaviour, ISheetView
{
								public string SheetPath { get {
																return sheetPreview.SheetPath;
								}}
								/// <summary>
								/// Extents are the preview's pixel size.
								/// </summary>
								public Vector2 SheetExtents { get { return GetPixelSize(); }}
								/// <summary>
								/// The empty default delegate lets the event be raised with no
								/// subscribers.
								/// </summary>
								public event System.Action OnDoubleClick = delegate { };

								[SerializeField] private iGUIElement container;
								[SerializeField] private List<iGUIElement> toggleOnScreenShot;
								[SerializeField] private LegacySheetPreview sheetPreview;

								/// <summary>
								/// Used as a stack without duplicates: the last entry is the only
								/// one notified of position changes.
								/// </summary>
								private List<ISheetControl> mupContainer = new List<ISheetControl>();


								/// <summary>
								/// Zero until SetRightMargin is called, and passed on by
								/// MoveToPosition.
								/// </summary>
								private float lastMargin;

								public bool IsPDVF() { return false; }

								private void Awake()
								{
																// Assigning the controller's callback here replaces
																// any earlier one, so this view becomes its only
																// listener.
																sheetPreview.OnPositionChanged = SheetPositionUpdated;
								}

								public bool Visible
								{
																get { return container.enabled; }
																set
																{
																								container.enabled = value;
																								sheetPreview.Visible = value;
																}
								}

								public void MoveToPosition(Vector2 pos)
								{
																sheetPreview.MoveToPosition(pos, lastMargin);
								}

								public void FocusOnRect(Rect rect)
								{
																sheetPreview.FocusOnRect(rect);
								}

								public void FitToScreen(Rect fitRect)
								{
																sheetPreview.FitToScreen(fitRect);
								}

								public bool BlockMouseDown(Vector2 mouse)
								{
																return false;
								}

								public bool ZoomGesture(Vector2 center, float value)
								{
																return sheetPreview.ZoomGesture(center, value);
								}

								public bool ZoomWheel(Vector2 center, float value)
								{
																return sheetPreview.ZoomWheel(center, value);
								}

								public bool Click(Vector2 mouse) { return sheetPreview.Click(mouse); }

								public bool DoubleClick(Vector2 mouse)
								{
																// Subscribers run before the preview handles the
																// click, and the result is always the preview's.
																OnDoubleClick();
																return sheetPreview.DoubleClick(mouse);
								}

								public bool Press(Vector2 mouse) { return sheetPreview.Press(mouse); }

								public bool Hover(Vector2 mouse) { return sheetPreview.Hover(mouse); }

								public bool DragStart(Vector2 mouseFrom, Vector2 delta)
								{
																return sheetPreview.DragStart(mouseFrom, delta);
								}

								public void Drag(Vector2 mouse, Vector2 delta)
								{
																sheetPreview.Drag(mouse, delta);
								}

								public void FinishDrag()
								{
																sheetPreview.FinishDrag();
								}

								public void SaveZoom()
								{
																sheetPreview.SaveZoom();
								}

								public void RestoreZoom()
								{
																sheetPreview.RestoreZoom();
								}

								public void Clear()
								{
																sheetPreview.Clear();
								}

								public void Refresh(string sheetName, MySheetTiles sheetDoc, Vector2 pos, float scale)
								{
																// The same check as the preview's, so bad input
																// never reaches it.
																if(sheetDoc == null || sheetDoc.sheet == null)
																{
																								Debug.LogError("sheet is wrong");
																								return;
																}
																sheetPreview.Refresh(sheetName, sheetDoc, pos, scale);
								}

								private void OnErrorHandled(bool state)
								{
								}

								public void ToggleGestures(bool state)
								{
																sheetPreview.ToggleGestures(state);
								}

								public void SetMarkupContainer(ISheetControl _mupContainer)
								{
																// Re-adding a container already present does not
																// move it to the top.
																if (!mupContainer.Contains(_mupContainer))
																{
																								mupContainer.Add(_mupContainer);
																}
								}

								/// <summary>
								/// Removing an absent container does nothing; removing a lower one
								/// leaves the top unchanged.
								/// </summary>
								public void PopMarkupContainer(ISheetControl _mupContainer)
								{
																mupContainer.Remove(_mupContainer);
								}

								public void SetRightMargin(float margin)
								{
																lastMargin = margin;
								}

								/// <summary>
								/// Example: after adding A then B, only B is notified; once B is
								/// popped, A is.
								/// </summary>
								private void SheetPositionUpdated()
								{
																if(mupContainer.Count > 0)
																{
																								mupContainer[mupContainer.Count - 1].OnSheetPositionUpdated();
																}
								}

								public Rect GetDocumentRect()
								{
																return sheetPreview.GetSheetRect();
								}

								public float GetPointsWidth()
								{
																return sheetPreview.GetPointsWidth();
								}

								public void ZoomIn()
								{
																sheetPreview.ZoomIn();
								}

								public void ZoomOut()
								{
																sheetPreview.ZoomOut();
								}

								public Vector2 TransformScreenPositionToSheetPosition(Vector2 screenPosition)
								{
																return sheetPreview.TransformScreenPositionToSheetPosition(screenPosition);
								}

								public Vector3 GetSheetParams()
								{
																return sheetPreview.GetSheetParams();
								}

								public Vector2 GetPixelSize()
								{
																return sheetPreview.GetPixelSize();
								}
}
