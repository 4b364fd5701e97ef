// Stand-in for the GUI asset iGUI: iGUIElement, the base of every element (state, layout rectangle, drawing pass, callbacks).
using System;
using System.Collections;
using UnityEngine;

namespace iGUI
{
	public delegate void iGUIEventCallback(iGUIElement caller);

	public class iGUIElement : MonoBehaviour
	{
		private static Event blankEvent;

		/// <summary>The event of the GUI pass in progress (a blank event outside one).</summary>
		public static Event e
		{
			get
			{
				if (Event.current != null)
				{
					return Event.current;
				}
				if (blankEvent == null)
				{
					blankEvent = new Event();
				}
				return blankEvent;
			}
		}

		/// <summary>Position and size in the container: a width or height in (0, 1] is a part of the container's, above 1 pixels;
		/// an x or y strictly between 0 and 1 places the element at that part of the free space, otherwise pixels.</summary>
		public Rect positionAndSize = new Rect(0, 0, 1, 1);

		/// <summary>The computed rectangle in GUI coordinates (without the dpi scale).</summary>
		[NonSerialized]
		public Rect rect;

		/// <summary>The content rectangle of the container that rect was computed in.</summary>
		[NonSerialized]
		public Rect containerRect;

		[NonSerialized]
		public Rect scaledRect;

		[NonSerialized]
		public Vector2 m_center;

		[NonSerialized]
		public Vector2 scaledCenter;

		public bool isRectStatic = true;

		[NonSerialized]
		private iGUIContainer parentContainer;

		/// <summary>The container on the parent object (found from the hierarchy when first asked, or when the rectangles are computed).</summary>
		public iGUIContainer container
		{
			get
			{
				if (parentContainer == null)
				{
					parentContainer = findContainer();
				}
				return parentContainer;
			}
			set { parentContainer = value; }
		}

		/// <summary>The elements on the child objects, in draw order (filled by containers; empty for other elements).</summary>
		[NonSerialized]
		public iGUIElement[] items = new iGUIElement[0];

		public GUIContent label = new GUIContent();
		public Color labelColor = Color.white;
		public Color backgroundColor = Color.white;
		public float opacity = 1f;
		public Vector2 scale = Vector2.one;
		public int order;
		public int layer;
		public RectOffset margin = new RectOffset();
		public bool passive;
		public bool ignoreMouseOver;

		[NonSerialized, HideInInspector] public iGUIEventCallback enableCallback;
		[NonSerialized, HideInInspector] public iGUIEventCallback disableCallback;
		[NonSerialized, HideInInspector] public iGUIEventCallback mouseOverCallback;
		[NonSerialized, HideInInspector] public iGUIEventCallback mouseOutCallback;

		/// <summary>Offset added by updatePositionDiff on top of the layout position.</summary>
		[NonSerialized]
		private Vector2 positionDiff;

		[NonSerialized]
		private bool created;

		/// <summary>Set once the rectangles were computed; the first draw computes them otherwise.</summary>
		[NonSerialized]
		internal bool laidOut;

		public iGUIRoot root
		{
			get { return iGUIRoot.instance; }
		}

		/// <summary>The rectangle the element has at the container's origin: rect minus its own position.</summary>
		public Rect baseRect
		{
			get { return new Rect(containerRect.x, containerRect.y, rect.width, rect.height); }
		}

		public bool isMouseOver
		{
			get { return iGUIRoot.mouseOverElement == this; }
		}

		/// <summary>Runs onCreate for each new element (as the editor does when an element is made), before Awake.</summary>
		public iGUIElement()
		{
			ensureCreated();
		}

		public virtual void onCreate()
		{
		}

		internal void ensureCreated()
		{
			if (!created)
			{
				created = true;
				onCreate();
			}
		}

		// ---- state ----

		/// <summary>Shows or hides the element: its behaviour's enabled flag (a hidden element is not drawn and takes no
		/// input), then the enable or disable callback.</summary>
		public virtual void setEnabled(bool value)
		{
			if (enabled == value)
			{
				return;
			}
			enabled = value;
			if (value)
			{
				refreshRect();
				if (enableCallback != null)
				{
					enableCallback(this);
				}
			}
			else if (disableCallback != null)
			{
				disableCallback(this);
			}
		}

		public void setBackgroundColor(Color color)
		{
			backgroundColor = color;
		}

		public void setLabelColor(Color color)
		{
			labelColor = color;
		}

		public void setOpacity(float value)
		{
			opacity = value;
		}

		public void setScale(Vector2 value)
		{
			scale = value;
			refreshRect();
		}

		/// <summary>The same scale on both axes.</summary>
		public void setScale(float value)
		{
			setScale(new Vector2(value, value));
		}

		public void setLayer(int value)
		{
			layer = value;
		}

		public void setOrder(int value)
		{
			order = value;
			if (container != null)
			{
				container.sortItems();
			}
		}

		public void setMargin(RectOffset value)
		{
			margin = value;
			refreshRect();
		}

		// ---- position and size ----

		public void setPositionAndSize(Rect value)
		{
			positionAndSize = value;
			refreshRect();
		}

		public void setPosition(Vector2 position)
		{
			positionAndSize.x = position.x;
			positionAndSize.y = position.y;
			refreshRect();
		}

		/// <summary>Sets the position without recomputing the rectangles (the next refresh applies it).</summary>
		public void setPositionSilent(Vector2 position)
		{
			positionAndSize.x = position.x;
			positionAndSize.y = position.y;
		}

		public void setX(float x)
		{
			positionAndSize.x = x;
			refreshRect();
		}

		public void setY(float y)
		{
			positionAndSize.y = y;
			refreshRect();
		}

		public void setWidth(float width)
		{
			positionAndSize.width = width;
			refreshRect();
		}

		public void setHeight(float height)
		{
			positionAndSize.height = height;
			refreshRect();
		}

		/// <summary>Same as setPosition: the element's position in its container.</summary>
		public void updatePosition(Vector2 position)
		{
			setPosition(position);
		}

		/// <summary>Moves and resizes the element to a positionAndSize over time seconds (at once when time is 0).</summary>
		public void moveTo(Rect target, float time)
		{
			Rect from = positionAndSize;
			animate(time, t => setPositionAndSize(new Rect(Mathf.Lerp(from.x, target.x, t), Mathf.Lerp(from.y, target.y, t),
				Mathf.Lerp(from.width, target.width, t), Mathf.Lerp(from.height, target.height, t))));
		}

		/// <summary>Scales the element to a scale over time seconds (at once when time is 0).</summary>
		public void scaleTo(Vector2 value, float time)
		{
			Vector2 from = scale;
			animate(time, t => setScale(Vector2.Lerp(from, value, t)));
		}

		private void animate(float time, Action<float> step)
		{
			if (time <= 0f || !isActiveAndEnabled)
			{
				step(1f);
				return;
			}
			StartCoroutine(animateRoutine(time, step));
		}

		private IEnumerator animateRoutine(float time, Action<float> step)
		{
			float start = Time.realtimeSinceStartup;
			float t = 0f;
			while (t < 1f)
			{
				t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / time);
				step(t);
				yield return null;
			}
		}

		/// <summary>Moves the element by diff from where the layout puts it; refresh recomputes the rectangles at once.</summary>
		public void updatePositionDiff(Vector2 diff, bool refresh)
		{
			positionDiff += diff;
			refreshRect();
		}

		/// <summary>The offsets added by updatePositionDiff to this element and its containers.</summary>
		public Vector2 getXYDiff()
		{
			Vector2 sum = Vector2.zero;
			for (iGUIElement el = this; el != null; el = el.container)
			{
				sum += el.positionDiff;
			}
			return sum;
		}

		public static Vector2 getRectCenter(Rect r)
		{
			return new Vector2(r.x + r.width / 2f, r.y + r.height / 2f);
		}

		private static float resolveSize(float value, float whole)
		{
			return value > 0f && value <= 1f ? value * whole : value;
		}

		private static float resolvePosition(float value, float free)
		{
			return value > 0f && value < 1f ? value * free : value;
		}

		/// <summary>The rectangle that positionAndSize and the element's margin give inside a container's rectangle.</summary>
		public Rect generateRect(Rect inRect, Rect ps)
		{
			RectOffset m = margin ?? new RectOffset();
			float w = resolveSize(ps.width, inRect.width);
			float h = resolveSize(ps.height, inRect.height);
			if (ps.width > 0f && ps.width <= 1f)
			{
				w -= m.left + m.right;
			}
			if (ps.height > 0f && ps.height <= 1f)
			{
				h -= m.top + m.bottom;
			}
			float x = resolvePosition(ps.x, inRect.width - w - m.left - m.right);
			float y = resolvePosition(ps.y, inRect.height - h - m.top - m.bottom);
			return new Rect(inRect.x + m.left + x, inRect.y + m.top + y, w, h);
		}

		/// <summary>The screen rectangle the element may use: the container's content, or the root's screen.</summary>
		protected internal virtual Rect getContainerRect()
		{
			iGUIContainer parent = findContainer();
			if (parent != null)
			{
				container = parent;
			}
			if (container != null)
			{
				return container.getContentRect(this);
			}
			float dpi = root != null && root.dpiScale > 0f ? root.dpiScale : 1f;
			return new Rect(0, 0, UnityEngine.Screen.width / dpi, UnityEngine.Screen.height / dpi);
		}

		internal iGUIContainer findContainer()
		{
			Transform parent = transform != null ? transform.parent : null;
			return parent != null ? parent.GetComponent<iGUIContainer>() : null;
		}

		/// <summary>Recomputes rect (and for containers the items' rects).</summary>
		public virtual void refreshRect()
		{
			refreshOwnRect();
		}

		internal void refreshOwnRect()
		{
			ensureCreated();
			laidOut = true;
			containerRect = getContainerRect();
			Rect r = generateRect(containerRect, positionAndSize);
			r.x += positionDiff.x;
			r.y += positionDiff.y;
			rect = r;
			m_center = getRectCenter(rect);
			float factor = root != null ? root.dpiScale : 1f;
			scaledRect = iGUIUtil.scaleRect(rect, Vector2.zero, factor);
			scaledCenter = iGUIUtil.scalePoint(m_center, Vector2.zero, factor);
		}

		/// <summary>The rectangle on the screen in GUI units (before the dpi scale), with the element's scale about its center.</summary>
		public Rect getAbsoluteRectNonScaled()
		{
			return iGUIUtil.scaleRect(rect, getRectCenter(rect), scale.x, scale.y);
		}

		/// <summary>The rectangle on the screen in pixels (the dpi scale applied).</summary>
		public Rect getAbsoluteRect()
		{
			float factor = root != null ? root.dpiScale : 1f;
			return iGUIUtil.scaleRect(getAbsoluteRectNonScaled(), Vector2.zero, factor);
		}

		// ---- drawing ----

		protected virtual void beforeDraw()
		{
		}

		protected virtual void afterDraw()
		{
		}

		/// <summary>The element's own drawing and input handling.</summary>
		protected virtual void customDraw()
		{
		}

		/// <summary>One GUI pass over the element: skipped while disabled or inactive.</summary>
		internal virtual void drawElement()
		{
			if (!enabled || this == null || !gameObject.activeInHierarchy)
			{
				return;
			}
			ensureCreated();
			if (!laidOut)
			{
				refreshRect();
			}
			beforeDraw();
			customDraw();
			iGUIRoot.noteMouse(this);
			afterDraw();
		}

		/// <summary>True while an input event may act on this element (enabled, not passive, input not ignored).</summary>
		protected bool acceptsInput()
		{
			return enabled && !passive && (root == null || !root.ignoreInput);
		}

		protected Color drawColor(Color c)
		{
			return new Color(c.r, c.g, c.b, c.a * opacity);
		}

		/// <summary>Makes the actions ready to run for this element (their caller is this element).</summary>
		protected void initActions(iGUIAction[] actions)
		{
			if (actions == null)
			{
				return;
			}
			foreach (iGUIAction action in actions)
			{
				if (action != null)
				{
					action.initFor(this);
				}
			}
		}

		public static GUIStyle getCopyStyle(string name)
		{
			GUIStyle style = null;
			if (GUI.skin != null)
			{
				style = GUI.skin.GetStyle(name);
			}
			return style != null ? new GUIStyle(style) : new GUIStyle();
		}
	}
}
