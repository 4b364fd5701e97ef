// Stand-in for the game engine's API: RectTransform, Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (rectangles in a canvas).
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

	/// <summary>A Transform with a rectangle: its size and place follow the anchors in the parent's rectangle.</summary>
	public sealed class RectTransform : Transform {
		public enum Axis { Horizontal = 0, Vertical = 1 }

		public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

		private Vector2 anchorMinValue = new Vector2(0.5f, 0.5f);
		private Vector2 anchorMaxValue = new Vector2(0.5f, 0.5f);
		private Vector2 pivotValue = new Vector2(0.5f, 0.5f);
		private Vector2 sizeDeltaValue = new Vector2(100f, 100f);
		private Vector2 lastSize;

		public Vector2 anchorMin {
			get { return anchorMinValue; }
			set { anchorMinValue = value; Changed(); }
		}

		public Vector2 anchorMax {
			get { return anchorMaxValue; }
			set { anchorMaxValue = value; Changed(); }
		}

		public Vector2 pivot {
			get { return pivotValue; }
			set { pivotValue = value; Changed(); }
		}

		public Vector2 sizeDelta {
			get { return sizeDeltaValue; }
			set { sizeDeltaValue = value; Changed(); }
		}

		private RectTransform ParentRect {
			get { return parent as RectTransform; }
		}

		/// <summary>The parent's rectangle size; a root canvas (not in world space) covers the screen.</summary>
		private Vector2 ParentSize {
			get {
				RectTransform p = ParentRect;
				if(p != null) {
					return p.rect.size;
				}
				return Vector2.zero;
			}
		}

		private bool IsScreenCanvas {
			get {
				if(ParentRect != null || go == null) {
					return false;
				}
				Canvas c = go.GetComponent<Canvas>();
				return c != null && c.renderMode != RenderMode.WorldSpace;
			}
		}

		public Rect rect {
			get {
				Vector2 size;
				if(IsScreenCanvas) {
					Canvas c = go.GetComponent<Canvas>();
					size = new Vector2(Screen.width, Screen.height) / (c.scaleFactor > 0f ? c.scaleFactor : 1f);
				} else {
					size = Vector2.Scale(ParentSize, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
				}
				return new Rect(-pivotValue.x * size.x, -pivotValue.y * size.y, size.x, size.y);
			}
		}

		private Vector2 anchoredPos;
		private float posZ;

		/// <summary>The pivot's offset from the anchors' reference point in the parent's rectangle (what is kept).</summary>
		public Vector2 anchoredPosition {
			get { return anchoredPos; }
			set { anchoredPos = value; }
		}

		/// <summary>The local position follows the anchored position and the parent's rectangle.</summary>
		internal override Vector3 LocalPos {
			get {
				Vector2 r = AnchorReference();
				return new Vector3(anchoredPos.x + r.x, anchoredPos.y + r.y, posZ);
			}
			set {
				Vector2 r = AnchorReference();
				anchoredPos = new Vector2(value.x - r.x, value.y - r.y);
				posZ = value.z;
			}
		}

		public Vector3 anchoredPosition3D {
			get {
				return new Vector3(anchoredPos.x, anchoredPos.y, posZ);
			}
			set {
				anchoredPos = value;
				posZ = value.z;
			}
		}

		/// <summary>Where the anchors' pivot-weighted point lies in the parent's local space.</summary>
		private Vector2 AnchorReference() {
			RectTransform p = ParentRect;
			if(p == null) {
				return Vector2.zero;
			}
			Rect pr = p.rect;
			Vector2 anchor = anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue);
			return new Vector2(pr.x + pr.width * anchor.x, pr.y + pr.height * anchor.y);
		}

		public Vector2 offsetMin {
			get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
			set {
				Vector2 offset = value - (anchoredPosition - Vector2.Scale(sizeDelta, pivot));
				sizeDelta -= offset;
				anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
			}
		}

		public Vector2 offsetMax {
			get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
			set {
				Vector2 offset = value - (anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot));
				sizeDelta += offset;
				anchoredPosition += Vector2.Scale(offset, pivot);
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size) {
			int i = (int)axis;
			Vector2 sd = sizeDelta;
			sd[i] = size - ParentSize[i] * (anchorMaxValue[i] - anchorMinValue[i]);
			sizeDelta = sd;
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size) {
			int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
			bool end = edge == Edge.Top || edge == Edge.Right;
			float anchorValue = end ? 1f : 0f;
			Vector2 v = anchorMinValue;
			v[axis] = anchorValue;
			anchorMinValue = v;
			v = anchorMaxValue;
			v[axis] = anchorValue;
			anchorMaxValue = v;
			Vector2 sd = sizeDelta;
			sd[axis] = size;
			sizeDelta = sd;
			Vector2 pos = anchoredPosition;
			pos[axis] = end ? -inset - size * (1f - pivot[axis]) : inset + size * pivot[axis];
			anchoredPosition = pos;
		}

		/// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
		public void GetWorldCorners(Vector3[] fourCornersArray) {
			GetLocalCorners(fourCornersArray);
			for(int i = 0; i < 4; i++) {
				fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
			}
		}

		private void GetLocalCorners(Vector3[] fourCornersArray) {
			Rect r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		/// <summary>Tells layout components of a size change (OnRectTransformDimensionsChange) and marks the layout for rebuild.</summary>
		private void Changed() {
			if(go == null) {
				return;
			}
			Vector2 size = rect.size;
			if(size == lastSize) {
				return;
			}
			lastSize = size;
			UI.LayoutRebuilder.MarkLayoutForRebuild(this);
		}
	}

	/// <summary>
	/// This class is empty here. Unity's CanvasRenderer holds the mesh, materials, colour and alpha
	/// that a UI graphic sends to its canvas.
	/// </summary>
	public class CanvasRenderer : Component {
	}

	[RequireComponent(typeof(RectTransform))]
	public sealed class Canvas : Behaviour {
		private float scale = 1f;

		public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
		public Camera worldCamera { get; set; }

		/// <summary>A screen canvas is scaled by it: its rectangle is the screen size divided by it.</summary>
		public float scaleFactor {
			get { return scale; }
			set {
				scale = value;
				if(renderMode != RenderMode.WorldSpace && transform.parent == null) {
					transform.localScale = new Vector3(value, value, value);
				}
			}
		}

		public bool pixelPerfect { get; set; }
		public bool overridePixelPerfect { get; set; }
		public int sortingOrder { get; set; }

		public bool isRootCanvas {
			get {
				for(Transform t = transform.parent; t != null; t = t.parent) {
					if(t.GetComponent<Canvas>() != null) {
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>A root canvas on the screen is centred on it (its world space is screen pixels).</summary>
		internal override void OnAdded() {
			if(transform.parent == null) {
				transform.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
			}
		}

		/// <summary>
		/// Only layouts marked for rebuild are rebuilt here. Unity raises Canvas.willRenderCanvases
		/// instead, and the UI library runs both its layout and its graphic updates from that
		/// event.
		/// </summary>
		public static void ForceUpdateCanvases() {
			UI.LayoutRebuilder.RebuildMarked();
		}
	}

	/// <summary>
	/// Nothing in this class applies alpha or blocksRaycasts. In Unity, alpha fades every graphic
	/// under the group, and blocksRaycasts false stops raycasts from hitting anything below it.
	/// </summary>
	public sealed class CanvasGroup : Behaviour {
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }

		/// <summary>False when this group or a parent group (up to one that ignores its parents) is not interactable.</summary>
		internal static bool AllowsInteraction(GameObject go) {
			for(Transform t = go.transform; t != null; t = t.parent) {
				foreach(CanvasGroup g in t.GetComponents<CanvasGroup>()) {
					if(!g.enabled) {
						continue;
					}
					if(!g.interactable) {
						return false;
					}
					if(g.ignoreParentGroups) {
						return true;
					}
				}
			}
			return true;
		}
	}

	/// <summary>Screen points and canvas rectangles: an overlay canvas's world space is screen pixels.</summary>
	public static class RectTransformUtility {
		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) {
			return RectangleContainsScreenPoint(rect, screenPoint, null);
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) {
			Vector2 local;
			return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out local) && rect.rect.Contains(local);
		}

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint) {
			localPoint = Vector2.zero;
			Vector3 world;
			if(!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out world)) {
				return false;
			}
			localPoint = rect.InverseTransformPoint(world);
			return true;
		}

		private static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint) {
			if(cam == null) {
				worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
				return true;
			}
			Ray ray = cam.ScreenPointToRay(screenPoint);
			Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
			float enter;
			if(!plane.Raycast(ray, out enter)) {
				worldPoint = Vector3.zero;
				return false;
			}
			worldPoint = ray.GetPoint(enter);
			return true;
		}

		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) {
			return cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
		}
	}
}
