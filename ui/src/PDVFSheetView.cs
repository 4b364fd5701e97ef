/*
 * Shows a document page through a vim DocumentView that renders each frame into a texture supplied
 * by VectorDocumentProcessor and displayed on img inside panel. Refresh reuses the view when the
 * path is unchanged and otherwise closes it and creates a new one. OnResized, run from Start and
 * through the processor's resize subscription, reacquires the texture and caches the viewport size
 * in prevWidth and prevHeight, which the zoom and focus math read as screen size. Drags, zooms and
 * moves become position and zoom changes on docView, most of them doing nothing while no document
 * is open. Markup containers are stacked so the latest added one receives position updates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using System.Linq;
using ui.common;
using vim;
using aux;
using Vector2 = UnityEngine.Vector2;

public class PDVFSheetView : MonoBehaviour, ISheetView, IVDPResizable
{
								/// <summary>
								/// Null while no document is open.
								/// </summary>
								public string SheetPath { get { return docView == null? null : docView.DocumentPath; } }
								public Vector2 SheetExtents { get { return GetExtents(); } }
		/// <summary>
		/// Showing the panel starts a coroutine that keeps img hidden until docView reports it has
		/// rendered.
		/// </summary>
		public bool Visible
		{
			get { return panel.enabled; }
			set {
				panel.enabled = value;
				if (value)
					StartCoroutine(HideImageUntilRendered());
			}
		}

		/// <summary>
		/// If the panel is hidden again during the wait, the image stays disabled.
		/// </summary>
		IEnumerator HideImageUntilRendered() {
			if (docView == null)
				yield break;
			img.enabled = false;
			yield return docView.WaitForRendered();
			if (panel.enabled) 
			img.enabled = true;
		}

								public event System.Action OnDoubleClick = delegate { };

								/// <summary>
								/// Passed to the document render on every frame.
								/// </summary>
								public bool HackFlipped { get; set; }

								[SerializeField]
								public iGUIPanel panel;
								[SerializeField]
								private Element img;

								/// <summary>
								/// Owned here: replaced when Refresh gets a new path, and closed by
								/// Clear and on application quit.
								/// </summary>
								private DocumentView docView;

								public bool IsPDVF() { return true; }

								private List<ISheetControl> mupContainer = new List<ISheetControl>();

								public void SetMarkupContainer(ISheetControl _mupContainer)
								{
																if (!mupContainer.Contains(_mupContainer))
																{
																								mupContainer.Add(_mupContainer);
																}
								}

								public void PopMarkupContainer(ISheetControl _mupContainer)
								{
																mupContainer.Remove(_mupContainer);
								}

								private void SheetPositionUpdated()
								{
																if(mupContainer.Count > 0)
																{
																								mupContainer[mupContainer.Count - 1].OnSheetPositionUpdated();
																}
								}

								private void Awake()
								{
																// Closes the document on application quit.
																ApplicationQuitter.Instance.OnQuit += OnAppQuit;
								}


								public void FitToScreen(Rect fitRect)
								{
																if (docView == null)
																								return;
																float zoom;
																Vector2 offset;
																// The new zoom and offset only show once the render
																// is invalidated.
																GetFitZoomAndOffset(fitRect, out zoom, out offset);
																docView.Zoom = zoom;
																docView.Position = offset;
																docView.InvalidateRender();
								}

								private float lastMargin;
								public void SetRightMargin(float margin)
								{
																lastMargin = margin;
								}

								/// <summary>
								/// The offset is the fit rect's center minus the screen center: on
								/// a 1920x1080 screen, rect (0, 0, 960, 1080) gives (-480, 0). Zoom
								/// is the fit width over the sheet's initial width at screen size;
								/// with no document, zoom 1 and offset zero come back.
								/// </summary>
								private void GetFitZoomAndOffset(Rect fitRect, out float zoom, out Vector2 offset)
								{
																zoom = 1;
																offset = Vector2.zero;
																if (docView == null)
								{
									return;
								}

								Vector2 screenSize = new Vector2(UnityHelpers.ui3ScreenWidth, UnityHelpers.ui3ScreenHeight);
																Vector2 initSheetSize = docView.InitialSize(screenSize);
																Vector2 fitSize = docView.InitialSize(fitRect.size);

																offset = fitRect.center - screenSize / 2;
																zoom = fitSize.x / initSheetSize.x;
								}

								private void Start()
								{
																// Run first so img has a texture and the cached
																// viewport size is set before anything uses them.
																OnResized();
																VectorDocumentProcessor.Instance.SubscribeOnResized(this);
								}

								public void Refresh(string documentPath, int pageIdx, float zoom, Vector2 offset, int rotation, Action<bool> onOpened = null)
								{
																// A no-op default means the document view is never
																// handed a null callback.
																if (onOpened == null)
																								onOpened = (bool a) => { };
																// Same path: apply zoom, offset and rotation, then
																// open the page on the existing view. Otherwise
																// close any old view and build a new one wired to
																// SheetPositionUpdated.
																if (docView == null || docView.DocumentPath != documentPath)
								{
																if (docView != null)
								{
									docView.Close();
								}
																docView = new DocumentView(documentPath, pageIdx, zoom, offset, rotation, onOpened);
																docView.OnPositionChanged = SheetPositionUpdated;
								}
								else
								{
																docView.Zoom = zoom;
																docView.Position = offset;
																docView.SetRotation(rotation);
																docView.Open(pageIdx, onOpened);
								}
								}

								public void Clear()
								{
																Close();
								}

								/// <summary>
								/// Jumps at once, without animation and without the right-margin
								/// shift.
								/// </summary>
								public void MoveToPositionNow(Vector2 pos)
								{
																if (docView == null)
								{
									return;
								}

								docView.Position = TransformRelative2Local(pos);
								}

								public bool BlockMouseDown(Vector2 mouse)
								{
																return false;
								}

			public bool Click(Vector2 mouse) { return true; }

			public bool DoubleClick(Vector2 mouse) { OnDoubleClick(); return true; }

			public bool Press(Vector2 mouse) { CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD); return true; }

			public bool Hover(Vector2 mouse)
								{
																CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
																return true;
								}

								public bool DragStart(Vector2 mouseFrom, Vector2 delta)
								{
																CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
																Drag(mouseFrom, delta);
																return true;
								}

			public void Drag(Vector2 mouseFrom, Vector2 delta)
			{
				if (docView == null)
				{
					return;
				}

				// The delta is applied immediately; rendering is invalidated only in FinishDrag.
				delta.y = -delta.y;
				docView.DeltaPosition = delta;
			}

			public void FinishDrag()
			{
				if (docView == null)
				{
					return;
				}

				docView.InvalidateRender();
			}

			public void MoveToPosition(Vector2 pos)
			{
				Vector2 localSpace = TransformRelative2Local(pos);
				// Half the right margin is taken from x, so a margin of 200 moves the target 100
				// pixels left.
				localSpace.x -= lastMargin * 0.5f;
				StartCoroutine(MoveToPositionAnim(localSpace));
			}



			/// <summary>
			/// Turns a normalized position into a pixel offset from the document center. Example: a
			/// 1000x800 rect and pos (0.25, 0.5) give x 0.75, pixels (750, 400), result (250, 0).
			/// </summary>
			private Vector2 TransformRelative2Local(Vector2 pos)
			{
				pos.x = 1 - pos.x;  // because of another kind of transformation - invert x
				Rect fullRect = GetDocumentRect();
				Vector2 pixelsPos = new Vector2(pos.x * fullRect.width, pos.y * fullRect.height);
				return pixelsPos - (fullRect.size * 0.5f);
			}

			public void SaveZoom()
			{
				if (docView == null)
				{
					return;
				}

				savedZoom = docView.Zoom;
			}

			public void RestoreZoom()
			{
				if (docView == null)
				{
					return;
				}

				// The ratio savedZoom / Zoom brings the current zoom back to the saved one: saved
				// 2 and current 4 give 0.5. The top markup container is then notified directly.
				docView.ChangeZoom(savedZoom / docView.Zoom, Vector2.zero);
				SheetPositionUpdated();
			}

			/// <summary>
			/// focusRect is normalized to the sheet. The base zoom fits the sheet to the viewport
			/// width or height, by comparing the rect's pixel aspect with the screen's, or is 1
			/// when the sheet already fits that way. It is then divided by the rect's width or
			/// height fraction, so a rect half the sheet wide at base 1 gives zoom 2. Needs
			/// OnResized to have cached the viewport size.
			/// </summary>
			public void FocusOnRect(Rect focusRect)
			{
				if (docView == null)
				{
					return;
				}

				Vector2 initSizeV = docView.InitialSize(new Vector2(prevWidth, prevHeight));
				float initRation = initSizeV.x / initSizeV.y;   // ration initial sheet
				float imgRation = focusRect.width / focusRect.height;   // ration of object sheet 
				Vector2 focusOnPx = new Vector2(focusRect.width * initSizeV.x, focusRect.height * initSizeV.y); // size rect in pixels
				float focusOnPxRation = focusOnPx.x / focusOnPx.y;  // ration of rect in pixels
				float screenRation = (float)prevWidth / (float)prevHeight; // screen ration
				float zoom;

				if (focusOnPxRation > screenRation)
				{
					zoom = (initRation > screenRation) ? 1 : (prevWidth / initSizeV.x);
				}
				else
				{
					zoom = (initRation < screenRation) ? 1 : (prevHeight / initSizeV.y);
				}

				if (imgRation > initRation)
				{
					zoom /= focusRect.width;
				}
				else
				{
					zoom /= focusRect.height;
				}

				docView.Zoom = zoom;
				Vector2 offset = TransformRelative2Local(focusRect.center);
				docView.Position = offset;
			}

			/// <summary>
			/// A 0.4 s linear move, one step per frame. docView is checked every frame because it
			/// can close mid-move. After 0.1 s the blend is 0.25. The loop can stop short of the
			/// target, so the target is set exactly one frame later and the render is invalidated.
			/// </summary>
			private IEnumerator MoveToPositionAnim(Vector2 toPos)
			{

				if (docView == null)
				{
					yield break;
				}

				const float time = 0.4F;

				float timeLeft = time;
				Vector2 startPos = docView.Position;

				while (timeLeft >= 0)
				{
					Vector2 cur = Vector2.Lerp(startPos, toPos, 1.0f - (timeLeft / time));

					if (docView == null)
					{
						yield break;
					}

					docView.Position = cur;
					yield return null;
					timeLeft -= Time.deltaTime;
				}

				yield return null;

				if (docView != null)
				{
					docView.Position = toPos;
					docView.InvalidateRender();
				}
			}

			// Returns Rect in pixels
			// if sheet has portrait orientation initially, but it was rotated to landscape, this method returns Rect in portrait format
			public Rect GetDocumentRect()
			{
				if (docView == null)
				{
					// A unit rect stands in while no document is open.
					return new Rect(0, 0, 1, 1);
				}
				return docView.CurrentSheetRect(GetJustifiedImgSize());
			}

			public Rect GetCurrentViewUV()
			{
				if (docView == null)
				{
					return new Rect(0, 0, 1, 1);
				}

				return docView.GetCurrentViewUV();
			}

			private Rect GetJustifiedImgRect()
			{
				return img.getAbsoluteRectNonScaled();
			}

			private Vector2 GetJustifiedImgSize()
			{
				return img.rect.size;
			}

			public float GetPointsWidth()
			{
				if (docView == null)
				{
					return 1;
				}
				return docView.GetPointsWidth();
			}

			/// <summary>
			/// Step factor for wheel and buttons; zooming out divides by it, so one step in and one
			/// out cancel.
			/// </summary>
			private float zoomKf = 1.2F;

			public bool ZoomGesture(Vector2 center, float value)
			{
								// A gesture value is a relative change: 0.1 becomes factor 1.1.
								Zoom(center, value + 1);
								return true;
			}

			public bool ZoomWheel(Vector2 center, float value)
			{

								// Only the sign of the wheel value counts.
								if (value > 0)
								{
																Zoom(center, zoomKf);
								}
								else {
																Zoom(center, 1 / zoomKf);
								}
								return true;
			}

			public void ZoomIn()
			{
								Vector2 center = new Vector2(prevWidth, prevHeight) * 0.5f;
								Zoom(center, zoomKf);
			}

			public void ZoomOut()
			{
								Vector2 center = new Vector2(prevWidth, prevHeight) * 0.5f;
								Zoom(center, (1 / zoomKf));
			}

			private void Zoom(Vector2 mouse, float value)
			{
				if (docView == null)
				{
					return;
				}

				Rect sheetRect = GetJustifiedImgRect();

				// Turns the mouse point into a shift from the image center, with y inverted.
				// Example: prevHeight 1080 and an image at (0, 0) sized 1920x1080 put mouse (1200,
				// 300) at shift (240, 240).
				Vector2 shift = new Vector2(mouse.x - sheetRect.width * 0.5f, -(mouse.y - (prevHeight - sheetRect.height - sheetRect.position.y) - sheetRect.height * 0.5f));
				docView.ChangeZoom(value, shift);
			}

			private UnityEngine.Vector3 lastMousePosition;

			/// <summary>
			/// Viewport size cached by OnResized and used as screen size for zoom centers and
			/// focus.
			/// </summary>
			private int prevWidth;
			private int prevHeight;


			public void OnResized()
			{
				// The image is resized to the new texture and any open document is invalidated so
				// it redraws into it.
				img.Image = VectorDocumentProcessor.Instance.AcquireDocumentTexture();
				img.setPositionAndSize(new Rect(0, 0, img.Image.width, img.Image.height));
				if (docView != null)
				{
					docView.InvalidateRender();
				}
				prevWidth = VectorDocumentProcessor.Instance.ViewportWidth;
				prevHeight = VectorDocumentProcessor.Instance.ViewportHeight;
			}

			private void Open()
			{
			}
			private void Close()
			{
				// Does nothing if no document is open, so repeated calls are harmless.
				if (docView == null)
				{
					return;
				}
				docView.Close();
				docView = null;
			}

			private void OnAppQuit()
			{
				Close();
			}

			/// <summary>
			/// Starts at 1, so RestoreZoom before any SaveZoom returns to zoom 1.
			/// </summary>
			private float savedZoom = 1.0F;

			private void Update()
			{
				if(!Visible || docView == null)
								{
																return;
								}

								// A full repaint is forced unless some markup container has a
								// texture, including when no containers are set.
								VectorDocumentProcessor.Instance.CheckResized();
								bool forceFrameRepaint = !mupContainer.Exists(f => f.HasTexture());
								docView.RenderDocumentView(img.Image, forceFrameRepaint, HackFlipped);
			}



			public Vector2 GetExtents()
			{
				// An x extent of zero counts as not loaded: an error is logged and (1, 1)
				// returned.
				if (docView != null && docView.Extents.x != 0)
				{
					return docView.Extents;
				}
				Debug.LogError("load sheet first");
				return Vector2.one;
			}
}
