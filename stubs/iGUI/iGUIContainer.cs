// Stand-in for the GUI asset iGUI: containers (iGUIContainer, iGUICustomContainer, iGUIPanel, iGUIWindow, iGUIScrollView) that hold and lay out elements.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace iGUI
{
	/// <summary>How a container places its items: Free uses each item's own position; the dense ones stack the
	/// enabled items one after another with itemsMargin around each.</summary>
	public enum iGUILayout
	{
		Free,
		HorizontalDense,
		VerticalDense
	}

	public class iGUIContainer : iGUIElement
	{
		public RectOffset padding = new RectOffset();
		public RectOffset itemsMargin = new RectOffset();
		public iGUILayout layout = iGUILayout.Free;
		public bool ignoreDisabledElements;

		/// <summary>The number of child objects when the items were fetched; a change makes the next draw fetch again.</summary>
		[NonSerialized]
		private int fetchedChildCount;

		public int itemCount
		{
			get { return items.Length; }
		}

		/// <summary>Collects the elements on the direct child objects (only the enabled ones when asked), sorted by order.</summary>
		protected void fetchItems(bool ignoreDisabled)
		{
			laidOut = true;
			fetchedChildCount = transform != null ? transform.childCount : 0;
			List<iGUIElement> found = new List<iGUIElement>();
			if (transform != null)
			{
				foreach (Transform child in transform)
				{
					if (child == null)
					{
						continue;
					}
					iGUIElement el = child.GetComponent<iGUIElement>();
					if (el == null || (ignoreDisabled && !el.enabled))
					{
						continue;
					}
					el.container = this;
					found.Add(el);
				}
			}
			items = found.ToArray();
			sortItems();
		}

		internal void sortItems()
		{
			// A stable sort: equal orders keep the hierarchy order.
			List<KeyValuePair<int, iGUIElement>> keyed = new List<KeyValuePair<int, iGUIElement>>();
			for (int i = 0; i < items.Length; i++)
			{
				keyed.Add(new KeyValuePair<int, iGUIElement>(i, items[i]));
			}
			keyed.Sort((a, b) =>
			{
				int c = a.Value.order.CompareTo(b.Value.order);
				return c != 0 ? c : a.Key.CompareTo(b.Key);
			});
			for (int i = 0; i < keyed.Count; i++)
			{
				items[i] = keyed[i].Value;
			}
		}

		/// <summary>The content area (rect less padding) in which an item is placed; dense layouts give each item its slot.</summary>
		protected internal virtual Rect getContentRect(iGUIElement item)
		{
			Rect content = new Rect(rect.x + padding.left, rect.y + padding.top,
				rect.width - padding.left - padding.right, rect.height - padding.top - padding.bottom);
			if (layout == iGUILayout.Free)
			{
				return content;
			}
			float offset = 0f;
			foreach (iGUIElement el in items)
			{
				if (el == null || !el.enabled)
				{
					continue;
				}
				if (layout == iGUILayout.HorizontalDense)
				{
					offset += itemsMargin.left;
					if (el == item)
					{
						return new Rect(content.x + offset, content.y + itemsMargin.top, content.width - offset, content.height - itemsMargin.top - itemsMargin.bottom);
					}
					offset += el.rect.width + itemsMargin.right;
				}
				else
				{
					offset += itemsMargin.top;
					if (el == item)
					{
						return new Rect(content.x + itemsMargin.left, content.y + offset, content.width - itemsMargin.left - itemsMargin.right, content.height - offset);
					}
					offset += el.rect.height + itemsMargin.bottom;
				}
			}
			return content;
		}

		public override void refreshRect()
		{
			refreshOwnRect();
			fetchItems(ignoreDisabledElements);
			beforeInitItems();
			initItems();
			afterInit();
			afterInitItems();
		}

		protected virtual void beforeInitItems()
		{
		}

		/// <summary>Recomputes the items' rectangles against this container.</summary>
		protected virtual void initItems()
		{
			foreach (iGUIElement el in items)
			{
				if (el != null)
				{
					el.container = this;
					el.containerRect = getContentRect(el);
					el.refreshRect();
					el.laidOut = true;
				}
			}
		}

		protected virtual void afterInit()
		{
		}

		protected virtual void afterInitItems()
		{
		}

		/// <summary>Destroys an item's object and takes it out of the items.</summary>
		public void removeElement(iGUIElement element)
		{
			if (element == null)
			{
				return;
			}
			List<iGUIElement> rest = new List<iGUIElement>(items);
			rest.Remove(element);
			items = rest.ToArray();
			if (element.container == this)
			{
				element.container = null;
			}
			element.transform.SetParent(null);
			UnityEngine.Object.Destroy(element.gameObject);
		}

		/// <summary>Destroys every item.</summary>
		public void removeAll()
		{
			fetchItems(false);
			foreach (iGUIElement el in items)
			{
				if (el != null)
				{
					el.container = null;
					el.transform.SetParent(null);
					UnityEngine.Object.Destroy(el.gameObject);
				}
			}
			items = new iGUIElement[0];
		}

		protected virtual void beforeDrawItems()
		{
		}

		protected virtual void afterDrawItems()
		{
		}

		/// <summary>Draws the items clipped to the container: while the mouse is outside it its items get mouse events as
		/// Ignore and are not under the mouse.</summary>
		protected virtual void drawItems()
		{
			iGUIElement[] current = (iGUIElement[])items.Clone();
			Array.Sort(current, (a, b) => (a == null ? 0 : a.layer).CompareTo(b == null ? 0 : b.layer));
			Event ev = e;
			bool outside = !iGUIRoot.mouseIn(rect);
			bool hideEvent = ev.isMouse && !rect.Contains(ev.mousePosition);
			EventType saved = ev.type;
			if (hideEvent)
			{
				ev.type = EventType.Ignore;
			}
			if (outside)
			{
				iGUIRoot.mouseHidden++;
			}
			try
			{
				foreach (iGUIElement el in current)
				{
					if (el != null)
					{
						el.drawElement();
					}
				}
			}
			finally
			{
				if (outside)
				{
					iGUIRoot.mouseHidden--;
				}
				if (hideEvent && ev.type == EventType.Ignore)
				{
					ev.type = saved;
				}
			}
		}

		internal override void drawElement()
		{
			if (!enabled || this == null || !gameObject.activeInHierarchy)
			{
				return;
			}
			ensureCreated();
			if (!laidOut || (transform != null && transform.childCount != fetchedChildCount))
			{
				refreshRect();
			}
			beforeDraw();
			customDraw();
			iGUIRoot.noteMouse(this);
			beforeDrawItems();
			drawItems();
			afterDrawItems();
			afterDraw();
		}
	}

	/// <summary>The base the asset offers for containers that draw themselves.</summary>
	public class iGUICustomContainer : iGUIContainer
	{
	}

	/// <summary>A container drawn with a background style.</summary>
	public class iGUIPanel : iGUIContainer
	{
		public GUIStyle style = new GUIStyle();

		/// <summary>The panel's tint, combined with backgroundColor (a field, so callers can set one channel).</summary>
		public Color color = Color.white;

		/// <summary>Degrees the panel is turned about its position (lines are drawn as turned panels).</summary>
		public float rotation;

		protected override void customDraw()
		{
			if (e.type == EventType.Repaint && style != null)
			{
				Color old = GUI.color;
				GUI.color = drawColor(new Color(color.r * backgroundColor.r, color.g * backgroundColor.g, color.b * backgroundColor.b, color.a * backgroundColor.a));
				style.Draw(rect, label, false, false, false, false);
				GUI.color = old;
			}
		}
	}

	public class iGUIWindow : iGUIContainer
	{
		/// <summary>Puts the window above its siblings at the end of the frame.</summary>
		public void bringToFrontLate()
		{
			if (isActiveAndEnabled)
			{
				StartCoroutine(bringToFrontRoutine());
			}
			else
			{
				bringToFront();
			}
		}

		private IEnumerator bringToFrontRoutine()
		{
			yield return new WaitForEndOfFrame();
			bringToFront();
		}

		public void bringToFront()
		{
			if (container == null)
			{
				return;
			}
			int max = order;
			foreach (iGUIElement el in container.items)
			{
				if (el != null && el != this && el.order >= max)
				{
					max = el.order + 1;
				}
			}
			setOrder(max);
		}
	}

	public class iGUIScrollView : iGUIContainer
	{
		/// <summary>The scrolled offset of the content (a field, so callers can set one axis).</summary>
		public Vector2 scrollPosition;
		public float areaWidth;
		public float areaHeight;
		public bool hideScrollBars;
		public bool ignoreScrollBars;
		public float scrollSpeed = 20f;

		[NonSerialized]
		private Coroutine scrolling;

		[NonSerialized]
		private Vector2 laidOutScroll;

		public void setAreaHeight(float height)
		{
			areaHeight = height;
			clampScroll();
		}

		public void setAreaWidth(float width)
		{
			areaWidth = width;
			clampScroll();
		}

		public void setVerticalScrollPosition(float y)
		{
			scrollPosition.y = y;
			clampScroll();
		}

		public void setHorizontalScrollPosition(float x)
		{
			scrollPosition.x = x;
			clampScroll();
		}

		private void clampScroll()
		{
			float maxY = Mathf.Max(0f, areaHeight - rect.height);
			float maxX = Mathf.Max(0f, areaWidth - rect.width);
			scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, maxY);
			scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, maxX);
		}

		/// <summary>Scrolls to a position over time seconds (at once when time is 0).</summary>
		public void scrollTo(Vector2 position, float time = 0.3f)
		{
			if (scrolling != null)
			{
				StopCoroutine(scrolling);
				scrolling = null;
			}
			if (time <= 0f || !isActiveAndEnabled)
			{
				scrollPosition = position;
				clampScroll();
				return;
			}
			scrolling = StartCoroutine(scrollRoutine(position, time));
		}

		public void scrollToVertical(float y, float time = 0.3f)
		{
			scrollTo(new Vector2(scrollPosition.x, y), time);
		}

		private IEnumerator scrollRoutine(Vector2 target, float time)
		{
			Vector2 from = scrollPosition;
			float start = Time.realtimeSinceStartup;
			float t = 0f;
			while (t < 1f)
			{
				t = Mathf.Clamp01((Time.realtimeSinceStartup - start) / time);
				scrollPosition = Vector2.Lerp(from, target, t);
				clampScroll();
				yield return null;
			}
			scrolling = null;
		}

		/// <summary>The content is areaWidth x areaHeight (at least the view), shifted by the scroll position.</summary>
		protected internal override Rect getContentRect(iGUIElement item)
		{
			Rect content = base.getContentRect(item);
			content.x -= scrollPosition.x;
			content.y -= scrollPosition.y;
			content.width = Mathf.Max(content.width, areaWidth);
			content.height = Mathf.Max(content.height, areaHeight);
			return content;
		}

		protected override void beforeDrawItems()
		{
			if (ignoreScrollBars || !acceptsInput() || e.type != EventType.ScrollWheel || !rect.Contains(e.mousePosition))
			{
				return;
			}
			Vector2 before = scrollPosition;
			scrollPosition.y += e.delta.y * scrollSpeed;
			clampScroll();
			if (before != scrollPosition)
			{
				e.Use();
			}
		}

		/// <summary>Lays the items out again when the scroll position moved since the last layout, then draws them clipped to the view.</summary>
		protected override void drawItems()
		{
			if (laidOutScroll != scrollPosition)
			{
				laidOutScroll = scrollPosition;
				initItems();
			}
			base.drawItems();
		}
	}
}
