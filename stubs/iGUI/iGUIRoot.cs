// Stand-in for the GUI asset iGUI: iGUIRoot, the top container that covers the screen and runs the GUI pass of all elements.
using System;
using UnityEngine;

namespace iGUI
{
	public class iGUIRoot : iGUIContainer
	{
		private static iGUIRoot current;

		/// <summary>The root of the screen: the last root that woke, or the first one found.</summary>
		public static iGUIRoot instance
		{
			get
			{
				if (current == null)
				{
					current = UnityEngine.Object.FindObjectOfType<iGUIRoot>();
				}
				return current;
			}
		}

		/// <summary>The element under the mouse after the last GUI pass.</summary>
		public static iGUIElement mouseOverElement;

		[NonSerialized]
		private static iGUIElement hitDuringPass;

		/// <summary>The mouse in GUI units during the pass (from the event, or from Input for repaint and layout).</summary>
		[NonSerialized]
		private static Vector2 passMouse;

		/// <summary>GUI units to screen pixels.</summary>
		public float dpiScale = 1f;

		/// <summary>When set, elements take no input.</summary>
		public bool ignoreInput;

		/// <summary>Seconds the mouse rests on an element before its tooltip shows.</summary>
		public float tooltipAppearTime = 1f;

		[NonSerialized, HideInInspector] public iGUIEventCallback afterDrawCallback;

		[NonSerialized]
		private int lastScreenWidth;

		[NonSerialized]
		private int lastScreenHeight;

		[NonSerialized]
		private float lastDpiScale;

		protected virtual void Awake()
		{
			current = this;
		}

		protected virtual void OnDestroy()
		{
			if (current == this)
			{
				current = null;
			}
		}

		protected internal override Rect getContainerRect()
		{
			float dpi = dpiScale > 0f ? dpiScale : 1f;
			return new Rect(0, 0, UnityEngine.Screen.width / dpi, UnityEngine.Screen.height / dpi);
		}

		/// <summary>Recomputes the rectangles of every element under the root.</summary>
		public void refresh()
		{
			lastScreenWidth = UnityEngine.Screen.width;
			lastScreenHeight = UnityEngine.Screen.height;
			lastDpiScale = dpiScale;
			refreshRect();
		}

		/// <summary>Above 0 while items hidden from the mouse (scrolled out of their view) are drawn.</summary>
		[NonSerialized]
		internal static int mouseHidden;

		internal static bool mouseIn(Rect r)
		{
			return r.Contains(passMouse);
		}

		/// <summary>Remembers the last (topmost) element of the pass that has the mouse over it.</summary>
		internal static void noteMouse(iGUIElement element)
		{
			if (mouseHidden == 0 && !element.ignoreMouseOver && element.rect.Contains(passMouse))
			{
				hitDuringPass = element;
			}
		}

		/// <summary>The GUI pass: lays out again when the screen or dpi changed, draws all elements, then tells
		/// afterDrawCallback; on a repaint the element under the mouse gets its over/out callbacks.</summary>
		protected virtual void OnGUI()
		{
			if (!enabled)
			{
				return;
			}
			if (lastScreenWidth != UnityEngine.Screen.width || lastScreenHeight != UnityEngine.Screen.height
				|| !Mathf.Approximately(lastDpiScale, dpiScale) || !laidOut)
			{
				refresh();
			}
			Event ev = e;
			bool repaint = ev.type == EventType.Repaint;
			hitDuringPass = null;
			mouseHidden = 0;
			// The elements work in GUI units: the event's mouse position is divided by the dpi scale during the pass.
			float dpi = dpiScale > 0f ? dpiScale : 1f;
			Vector2 pixelMouse = ev.mousePosition;
			ev.mousePosition = pixelMouse / dpi;
			passMouse = ev.isMouse
				? ev.mousePosition
				: new Vector2(Input.mousePosition.x, UnityEngine.Screen.height - Input.mousePosition.y) / dpi;
			try
			{
				drawElement();
				if (afterDrawCallback != null)
				{
					afterDrawCallback(this);
				}
			}
			finally
			{
				ev.mousePosition = pixelMouse;
			}
			if (repaint)
			{
				iGUIElement hit = hitDuringPass == this ? null : hitDuringPass;
				if (hit != mouseOverElement)
				{
					iGUIElement old = mouseOverElement;
					mouseOverElement = hit;
					if (old != null && old.mouseOutCallback != null)
					{
						old.mouseOutCallback(old);
					}
					if (hit != null && hit.mouseOverCallback != null)
					{
						hit.mouseOverCallback(hit);
					}
				}
			}
		}
	}
}
