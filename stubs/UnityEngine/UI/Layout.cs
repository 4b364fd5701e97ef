// Stand-in for the game engine's UI library: layout (layout elements and groups, LayoutUtility, LayoutRebuilder) and ScrollRect.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI {
	public interface ILayoutElement {
		void CalculateLayoutInputHorizontal();
		void CalculateLayoutInputVertical();
		float minWidth { get; }
		float preferredWidth { get; }
		float flexibleWidth { get; }
		float minHeight { get; }
		float preferredHeight { get; }
		float flexibleHeight { get; }
		int layoutPriority { get; }
	}

	public interface ILayoutController {
		void SetLayoutHorizontal();
		void SetLayoutVertical();
	}

	public interface ILayoutGroup : ILayoutController {
	}

	public interface ILayoutSelfController : ILayoutController {
	}

	public interface ILayoutIgnorer {
		bool ignoreLayout { get; }
	}

	public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer {
		[SerializeField]
		private bool m_IgnoreLayout;
		[SerializeField]
		private float m_MinWidth = -1f;
		[SerializeField]
		private float m_MinHeight = -1f;
		[SerializeField]
		private float m_PreferredWidth = -1f;
		[SerializeField]
		private float m_PreferredHeight = -1f;
		[SerializeField]
		private float m_FlexibleWidth = -1f;
		[SerializeField]
		private float m_FlexibleHeight = -1f;
		[SerializeField]
		private int m_LayoutPriority = 1;

		public virtual bool ignoreLayout { get { return m_IgnoreLayout; } set { m_IgnoreLayout = value; SetDirty(); } }
		public virtual float minWidth { get { return m_MinWidth; } set { m_MinWidth = value; SetDirty(); } }
		public virtual float minHeight { get { return m_MinHeight; } set { m_MinHeight = value; SetDirty(); } }
		public virtual float preferredWidth { get { return m_PreferredWidth; } set { m_PreferredWidth = value; SetDirty(); } }
		public virtual float preferredHeight { get { return m_PreferredHeight; } set { m_PreferredHeight = value; SetDirty(); } }
		public virtual float flexibleWidth { get { return m_FlexibleWidth; } set { m_FlexibleWidth = value; SetDirty(); } }
		public virtual float flexibleHeight { get { return m_FlexibleHeight; } set { m_FlexibleHeight = value; SetDirty(); } }
		public virtual int layoutPriority { get { return m_LayoutPriority; } set { m_LayoutPriority = value; SetDirty(); } }

		public virtual void CalculateLayoutInputHorizontal() {
		}

		public virtual void CalculateLayoutInputVertical() {
		}

		protected override void OnEnable() {
			SetDirty();
		}

		protected override void OnDisable() {
			SetDirty();
		}

		protected void SetDirty() {
			RectTransform rt = transform as RectTransform;
			if(rt != null && IsActive()) {
				LayoutRebuilder.MarkLayoutForRebuild(rt);
			}
		}
	}

	/// <summary>Reads layout properties: the value of the highest-priority enabled layout element that sets it.</summary>
	public static class LayoutUtility {
		public static float GetMinSize(RectTransform rect, int axis) {
			return axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
		}

		public static float GetPreferredSize(RectTransform rect, int axis) {
			return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
		}

		public static float GetFlexibleSize(RectTransform rect, int axis) {
			return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
		}

		public static float GetMinWidth(RectTransform rect) {
			return GetLayoutProperty(rect, e => e.minWidth, 0f);
		}

		public static float GetPreferredWidth(RectTransform rect) {
			return Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0f), GetLayoutProperty(rect, e => e.preferredWidth, 0f));
		}

		public static float GetFlexibleWidth(RectTransform rect) {
			return GetLayoutProperty(rect, e => e.flexibleWidth, 0f);
		}

		public static float GetMinHeight(RectTransform rect) {
			return GetLayoutProperty(rect, e => e.minHeight, 0f);
		}

		public static float GetPreferredHeight(RectTransform rect) {
			return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0f), GetLayoutProperty(rect, e => e.preferredHeight, 0f));
		}

		public static float GetFlexibleHeight(RectTransform rect) {
			return GetLayoutProperty(rect, e => e.flexibleHeight, 0f);
		}

		public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue) {
			ILayoutElement source;
			return GetLayoutProperty(rect, property, defaultValue, out source);
		}

		public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source) {
			source = null;
			if(rect == null) {
				return 0f;
			}
			float min = defaultValue;
			int maxPriority = int.MinValue;
			foreach(ILayoutElement e in rect.GetComponents<ILayoutElement>()) {
				Behaviour b = e as Behaviour;
				if(b != null && !b.isActiveAndEnabled) {
					continue;
				}
				int priority = e.layoutPriority;
				if(priority < maxPriority) {
					continue;
				}
				float v = property(e);
				if(v < 0f) {
					continue;
				}
				if(priority > maxPriority) {
					min = v;
					maxPriority = priority;
					source = e;
				} else if(v > min) {
					min = v;
					source = e;
				}
			}
			return min;
		}
	}

	/// <summary>Runs the layout passes (inputs, then sizes, horizontal then vertical) for marked rectangles at the end of the frame.</summary>
	public class LayoutRebuilder {
		private static readonly List<RectTransform> marked = new List<RectTransform>();

		public static void MarkLayoutForRebuild(RectTransform rect) {
			if(rect == null) {
				return;
			}
			RectTransform root = rect;
			for(Transform t = rect.parent; t is RectTransform; t = t.parent) {
				// A parent counts here even when its layout group is disabled, and the rectangle
				// is marked even if it has no layout controller. Unity's rebuilder skips disabled
				// groups and does not mark a rectangle without a controller.
				if(t.GetComponent<ILayoutGroup>() == null) {
					break;
				}
				root = (RectTransform)t;
			}
			if(!marked.Contains(root)) {
				marked.Add(root);
			}
		}

		public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) {
			Rebuild(layoutRoot);
		}

		internal static void RebuildMarked() {
			for(int guard = 0; marked.Count > 0 && guard < 8; guard++) {
				RectTransform[] roots = marked.ToArray();
				marked.Clear();
				foreach(RectTransform rt in roots) {
					if(rt != null && rt.gameObject.activeInHierarchy) {
						Rebuild(rt);
					}
				}
			}
			marked.Clear();
		}

		private static void Rebuild(RectTransform root) {
			Calculate(root, true);
			Apply(root, true);
			Calculate(root, false);
			Apply(root, false);
		}

		private static void Calculate(RectTransform rt, bool horizontal) {
			if(rt == null || !rt.gameObject.activeInHierarchy) {
				return;
			}
			foreach(Transform child in rt.children.ToArray()) {
				Calculate(child as RectTransform, horizontal);
			}
			foreach(ILayoutElement e in rt.GetComponents<ILayoutElement>()) {
				Behaviour b = e as Behaviour;
				if(b != null && !b.isActiveAndEnabled) {
					continue;
				}
				if(horizontal) {
					e.CalculateLayoutInputHorizontal();
				} else {
					e.CalculateLayoutInputVertical();
				}
			}
		}

		private static void Apply(RectTransform rt, bool horizontal) {
			if(rt == null || !rt.gameObject.activeInHierarchy) {
				return;
			}
			// Controllers on one object run in component order here. Unity's rebuilder calls self
			// controllers, such as a content size fitter, before the layout groups on the same
			// object.
			foreach(ILayoutController c in rt.GetComponents<ILayoutController>()) {
				Behaviour b = c as Behaviour;
				if(b != null && !b.isActiveAndEnabled) {
					continue;
				}
				if(horizontal) {
					c.SetLayoutHorizontal();
				} else {
					c.SetLayoutVertical();
				}
			}
			foreach(Transform child in rt.children.ToArray()) {
				Apply(child as RectTransform, horizontal);
			}
		}
	}

	[ExecuteInEditMode]
	[RequireComponent(typeof(RectTransform))]
	public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup {
		[SerializeField]
		protected RectOffset m_Padding = new RectOffset();
		[SerializeField]
		protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
		private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
		private Vector2 m_TotalMinSize;
		private Vector2 m_TotalPreferredSize;
		private Vector2 m_TotalFlexibleSize;

		public RectOffset padding {
			get { return m_Padding; }
			set { SetProperty(ref m_Padding, value); }
		}

		public TextAnchor childAlignment {
			get { return m_ChildAlignment; }
			set { SetProperty(ref m_ChildAlignment, value); }
		}

		protected RectTransform rectTransform {
			get { return transform as RectTransform; }
		}

		protected List<RectTransform> rectChildren {
			get { return m_RectChildren; }
		}

		/// <summary>Collects the active children that do not ignore layout.</summary>
		public virtual void CalculateLayoutInputHorizontal() {
			m_RectChildren.Clear();
			foreach(Transform t in rectTransform.children) {
				RectTransform rt = t as RectTransform;
				if(rt == null || !rt.gameObject.activeInHierarchy) {
					continue;
				}
				bool ignore = false;
				foreach(ILayoutIgnorer i in rt.GetComponents<ILayoutIgnorer>()) {
					Behaviour b = i as Behaviour;
					if((b == null || b.isActiveAndEnabled) && i.ignoreLayout) {
						ignore = true;
					}
				}
				if(!ignore) {
					m_RectChildren.Add(rt);
				}
			}
		}

		public abstract void CalculateLayoutInputVertical();
		public abstract void SetLayoutHorizontal();
		public abstract void SetLayoutVertical();

		public virtual float minWidth { get { return GetTotalMinSize(0); } }
		public virtual float preferredWidth { get { return GetTotalPreferredSize(0); } }
		public virtual float flexibleWidth { get { return GetTotalFlexibleSize(0); } }
		public virtual float minHeight { get { return GetTotalMinSize(1); } }
		public virtual float preferredHeight { get { return GetTotalPreferredSize(1); } }
		public virtual float flexibleHeight { get { return GetTotalFlexibleSize(1); } }
		public virtual int layoutPriority { get { return 0; } }

		protected float GetTotalMinSize(int axis) {
			return m_TotalMinSize[axis];
		}

		protected float GetTotalPreferredSize(int axis) {
			return m_TotalPreferredSize[axis];
		}

		protected float GetTotalFlexibleSize(int axis) {
			return m_TotalFlexibleSize[axis];
		}

		protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis) {
			m_TotalMinSize[axis] = totalMin;
			m_TotalPreferredSize[axis] = totalPreferred;
			m_TotalFlexibleSize[axis] = totalFlexible;
		}

		/// <summary>Where a block of the required size starts inside the padding, following the child alignment.</summary>
		protected float GetStartOffset(int axis, float requiredSpaceWithoutPadding) {
			float required = requiredSpaceWithoutPadding + (axis == 0 ? padding.horizontal : padding.vertical);
			float available = rectTransform.rect.size[axis];
			float surplus = available - required;
			float alignment = GetAlignmentOnAxis(axis);
			return (axis == 0 ? padding.left : padding.top) + surplus * alignment;
		}

		protected float GetAlignmentOnAxis(int axis) {
			return axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
		}

		/// <summary>Places a child from the top-left along an axis (anchored at the top-left) with the given size.</summary>
		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size) {
			if(rect == null) {
				return;
			}
			rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
		}

		protected void SetChildAlongAxis(RectTransform rect, int axis, float pos) {
			if(rect == null) {
				return;
			}
			rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, rect.sizeDelta[axis]);
		}

		protected void SetProperty<T>(ref T currentValue, T newValue) {
			if(currentValue == null && newValue == null || currentValue != null && currentValue.Equals(newValue)) {
				return;
			}
			currentValue = newValue;
			SetDirty();
		}

		protected void SetDirty() {
			if(rectTransform != null && IsActive()) {
				LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			}
		}

		protected override void OnEnable() {
			SetDirty();
		}

		protected override void OnDisable() {
			if(rectTransform != null) {
				LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
			}
		}

		protected override void OnRectTransformDimensionsChange() {
			SetDirty();
		}

		protected virtual void OnTransformChildrenChanged() {
			SetDirty();
		}
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup {
		[SerializeField]
		protected float m_Spacing;
		[SerializeField]
		protected bool m_ChildForceExpandWidth = true;
		[SerializeField]
		protected bool m_ChildForceExpandHeight = true;
		[SerializeField]
		protected bool m_ChildControlWidth = true;
		[SerializeField]
		protected bool m_ChildControlHeight = true;

		public float spacing { get { return m_Spacing; } set { SetProperty(ref m_Spacing, value); } }
		public bool childForceExpandWidth { get { return m_ChildForceExpandWidth; } set { SetProperty(ref m_ChildForceExpandWidth, value); } }
		public bool childForceExpandHeight { get { return m_ChildForceExpandHeight; } set { SetProperty(ref m_ChildForceExpandHeight, value); } }
		public bool childControlWidth { get { return m_ChildControlWidth; } set { SetProperty(ref m_ChildControlWidth, value); } }
		public bool childControlHeight { get { return m_ChildControlHeight; } set { SetProperty(ref m_ChildControlHeight, value); } }

		private void ChildSizes(RectTransform child, int axis, bool control, bool expand, out float min, out float preferred, out float flexible) {
			if(!control) {
				min = child.sizeDelta[axis];
				preferred = min;
				flexible = 0f;
			} else {
				min = LayoutUtility.GetMinSize(child, axis);
				preferred = LayoutUtility.GetPreferredSize(child, axis);
				flexible = LayoutUtility.GetFlexibleSize(child, axis);
			}
			if(expand) {
				flexible = Mathf.Max(flexible, 1f);
			}
		}

		/// <summary>Sums the children along the layout axis (with spacing) or takes their largest size across it.</summary>
		protected void CalcAlongAxis(int axis, bool isVertical) {
			float combinedPadding = axis == 0 ? padding.horizontal : padding.vertical;
			bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
			float totalMin = combinedPadding, totalPreferred = combinedPadding, totalFlexible = 0f;
			bool alongOtherAxis = isVertical ^ (axis == 1);
			for(int i = 0; i < rectChildren.Count; i++) {
				float min, preferred, flexible;
				ChildSizes(rectChildren[i], axis, control, expand, out min, out preferred, out flexible);
				if(alongOtherAxis) {
					totalMin = Mathf.Max(min + combinedPadding, totalMin);
					totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
					totalFlexible = Mathf.Max(flexible, totalFlexible);
				} else {
					totalMin += min + (i > 0 ? spacing : 0f);
					totalPreferred += preferred + (i > 0 ? spacing : 0f);
					totalFlexible += flexible;
				}
			}
			totalPreferred = Mathf.Max(totalMin, totalPreferred);
			SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
		}

		/// <summary>Places the children: along the layout axis one after another, sharing extra room by flexibility; across it filling the inner size.</summary>
		protected void SetChildrenAlongAxis(int axis, bool isVertical) {
			float size = rectTransform.rect.size[axis];
			bool control = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
			bool expand = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
			float alignment = GetAlignmentOnAxis(axis);
			bool alongOtherAxis = isVertical ^ (axis == 1);
			if(alongOtherAxis) {
				float inner = size - (axis == 0 ? padding.horizontal : padding.vertical);
				foreach(RectTransform child in rectChildren) {
					float min, preferred, flexible;
					ChildSizes(child, axis, control, expand, out min, out preferred, out flexible);
					float requiredSpace = Mathf.Clamp(inner, min, flexible > 0f ? size : preferred);
					float startOffset = GetStartOffset(axis, requiredSpace);
					SetChildAlongAxis(child, axis, startOffset, control ? requiredSpace : child.sizeDelta[axis]);
				}
				return;
			}
			float pos = axis == 0 ? padding.left : padding.top;
			float itemFlexibleMultiplier = 0f;
			float surplus = size - GetTotalPreferredSize(axis);
			if(surplus > 0f) {
				if(GetTotalFlexibleSize(axis) == 0f) {
					pos = GetStartOffset(axis, GetTotalPreferredSize(axis) - (axis == 0 ? padding.horizontal : padding.vertical));
				} else {
					itemFlexibleMultiplier = surplus / GetTotalFlexibleSize(axis);
				}
			}
			float minMaxLerp = 0f;
			if(GetTotalMinSize(axis) != GetTotalPreferredSize(axis)) {
				minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
			}
			foreach(RectTransform child in rectChildren) {
				float min, preferred, flexible;
				ChildSizes(child, axis, control, expand, out min, out preferred, out flexible);
				float childSize = Mathf.Lerp(min, preferred, minMaxLerp) + flexible * itemFlexibleMultiplier;
				SetChildAlongAxis(child, axis, pos, control ? childSize : child.sizeDelta[axis]);
				pos += childSize + spacing;
			}
		}
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup {
		public override void CalculateLayoutInputHorizontal() {
			base.CalculateLayoutInputHorizontal();
			CalcAlongAxis(0, false);
		}

		public override void CalculateLayoutInputVertical() {
			CalcAlongAxis(1, false);
		}

		public override void SetLayoutHorizontal() {
			SetChildrenAlongAxis(0, false);
		}

		public override void SetLayoutVertical() {
			SetChildrenAlongAxis(1, false);
		}
	}

	/// <summary>A view onto a larger content rectangle: the content moves by scrolling, dragging or the normalized position.</summary>
	[RequireComponent(typeof(RectTransform))]
	public class ScrollRect : UIBehaviour, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler {
		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2> {
		}

		[SerializeField]
		private ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
		[SerializeField]
		private RectTransform m_Content;
		[SerializeField]
		private RectTransform m_Viewport;
		[SerializeField]
		private bool m_Horizontal = true;
		[SerializeField]
		private bool m_Vertical = true;
		[SerializeField]
		private float m_ScrollSensitivity = 1f;

		public RectTransform content { get { return m_Content; } set { m_Content = value; } }
		public RectTransform viewport { get { return m_Viewport; } set { m_Viewport = value; } }
		[SerializeField]
		private Scrollbar m_HorizontalScrollbar;
		[SerializeField]
		private Scrollbar m_VerticalScrollbar;
		/// <summary>
		/// The scrollbars are only stored: nothing here sizes them, moves them or listens to them.
		/// Unity's ScrollRect drives its scrollbars and follows them both ways.
		/// </summary>
		public Scrollbar horizontalScrollbar { get { return m_HorizontalScrollbar; } set { m_HorizontalScrollbar = value; } }
		public Scrollbar verticalScrollbar { get { return m_VerticalScrollbar; } set { m_VerticalScrollbar = value; } }

		/// <summary>Fired with the normalized position whenever the content moves.</summary>
		public ScrollRectEvent onValueChanged {
			get { return m_OnValueChanged; }
			set { m_OnValueChanged = value; }
		}

		private RectTransform viewRect {
			get { return m_Viewport != null ? m_Viewport : transform as RectTransform; }
		}

		/// <summary>0 at the content's bottom edge, 1 at its top, when the content is taller than the view.</summary>
		public float verticalNormalizedPosition {
			get { return GetNormalizedPosition(1); }
			set { SetNormalizedPosition(value, 1); }
		}

		public float horizontalNormalizedPosition {
			get { return GetNormalizedPosition(0); }
			set { SetNormalizedPosition(value, 0); }
		}

		/// <summary>Content and view bounds in the view's space: (min, size) on an axis.</summary>
		private void Bounds(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize) {
			Rect view = viewRect.rect;
			viewMin = view.min[axis];
			viewSize = view.size[axis];
			Vector3[] corners = new Vector3[4];
			m_Content.GetWorldCorners(corners);
			Vector3 a = viewRect.InverseTransformPoint(corners[0]);
			Vector3 b = viewRect.InverseTransformPoint(corners[2]);
			contentMin = Mathf.Min(a[axis], b[axis]);
			contentSize = Mathf.Abs(b[axis] - a[axis]);
		}

		private float GetNormalizedPosition(int axis) {
			if(m_Content == null) {
				return 0f;
			}
			float contentMin, contentSize, viewMin, viewSize;
			Bounds(axis, out contentMin, out contentSize, out viewMin, out viewSize);
			if(contentSize <= viewSize) {
				return viewMin > contentMin ? 1f : 0f;
			}
			return (viewMin - contentMin) / (contentSize - viewSize);
		}

		private void SetNormalizedPosition(float value, int axis) {
			if(m_Content == null) {
				return;
			}
			float contentMin, contentSize, viewMin, viewSize;
			Bounds(axis, out contentMin, out contentSize, out viewMin, out viewSize);
			float newMin = viewMin - value * (contentSize - viewSize);
			Move(axis, newMin - contentMin);
		}

		/// <summary>
		/// The content moves freely here, even past its edges. Unity's ScrollRect by default pulls
		/// the content back elastically and keeps it moving with inertia after a drag.
		/// </summary>
		private void Move(int axis, float delta) {
			if(Mathf.Abs(delta) > 0.001f) {
				Vector3 local = m_Content.localPosition;
				local[axis] += delta;
				m_Content.localPosition = local;
				// This fires at once for every move here. Unity's ScrollRect fires it once per
				// frame from LateUpdate, and only when the content or view bounds changed.
				m_OnValueChanged.Invoke(new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition));
			}
		}

		public virtual void OnBeginDrag(PointerEventData eventData) {
		}

		public virtual void OnEndDrag(PointerEventData eventData) {
		}

		public virtual void OnDrag(PointerEventData eventData) {
			if(m_Content == null) {
				return;
			}
			if(m_Horizontal) {
				// The screen-pixel delta is added to the local position unchanged. Unity's
				// ScrollRect maps the pointer into the view's space and follows it from where the
				// drag began, so canvas scale and camera are taken into account there.
				Move(0, eventData.delta.x);
			}
			if(m_Vertical) {
				Move(1, eventData.delta.y);
			}
		}

		/// <summary>The wheel moves the content (wheel up shows what is above).</summary>
		public virtual void OnScroll(PointerEventData data) {
			if(m_Content == null) {
				return;
			}
			if(m_Vertical) {
				Move(1, -data.scrollDelta.y * m_ScrollSensitivity);
			}
			if(m_Horizontal) {
				Move(0, data.scrollDelta.x * m_ScrollSensitivity);
			}
		}
	}
}
