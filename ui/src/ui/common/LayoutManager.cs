/*
 * Root-level singleton that collects click areas queued with their events during a draw and, after
 * the root finishes drawing, passes the event to the first area in sort order only, then clears
 * the queue. The comparer orders by descending layer, then descending order, then descending
 * FullName, so an area with the same key as one already queued is dropped. AddEvent and Message
 * build one log text per frame, writing the previous frame's text to the log when a new frame
 * starts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using iGUI;

namespace ui.common
{
	[RequireComponent(typeof(iGUIRoot))]
	public sealed class LayoutManager : MonoBehaviour
	{
		public static LayoutManager Instance { get { return aux.Singleton<LayoutManager>.Instance; } }
		private string message;

		private readonly SortedList<Area, EventWrapper> elements = new SortedList<Area, EventWrapper>(new ClickAreaComparer());

		private int currentFrame = -1;

		public void QueueEvent(Area element, EventWrapper e)
		{
			if (elements.ContainsKey(element))
				return;

			elements.Add(element, e);
		}

		private void Start()
		{
			var root = GetComponent<iGUIRoot>();
			root.afterDrawCallback += OnAfterDraw;
		}

		private void OnAfterDraw(iGUIElement caller)
		{
			ProcessEvents();
		}


		private void ProcessEvents()
		{
			if (elements.Count == 0)
				return;

			var first = elements.Keys[0];
			var e = elements[first];

			first.ProcessEvent(e);

			elements.Clear();
		}

		public void AddEvent(Event e)
		{
			// The first event of a new frame flushes the previous frame's text and starts fresh;
			// later events in the same frame add nothing.
			if (currentFrame != Time.frameCount)
			{
				if (!string.IsNullOrEmpty(message))
					Debug.Log(message);
				currentFrame = Time.frameCount;
				message = currentFrame + " " + e;
			}
		}

		public string Message
		{
			get { return message; }
			set
			{
				if (string.IsNullOrEmpty(value))
					return;

				// Same frame rollover as AddEvent, but the new text starts with only the frame
				// number and a colon before the line is appended.
				if (currentFrame != Time.frameCount)
				{
					if (!string.IsNullOrEmpty(message))
						Debug.Log(message);
					currentFrame = Time.frameCount;
					message = currentFrame + ":";
				}

				message += "\n  " + value;
			}
		}

		private void PrintEventLog()
		{
			// Logs only text from an earlier frame, so the current frame can still add to it.
			if (string.IsNullOrEmpty(Message) || (currentFrame == Time.frameCount))
				return;

			Debug.Log(Message);

			message = string.Empty;
		}

		class ClickAreaComparer : IComparer<Area>
		{
			public int Compare(Area x, Area y)
			{
				// Reversed arguments put the highest layer, then order, then name first; a null
				// area sorts last.
				return CompareImpl(y, x);
			}

			int CompareImpl(Area x, Area y)
			{
				if (null == x && null == y)
					return 0;

				if (null == x)
					return -1;

				if (null == y)
					return 1;

				var result = iGUIHelper.Layer(x).CompareTo(iGUIHelper.Layer(y));
				if (result != 0)
					return result;

				result = x.order.CompareTo(y.order);
				if (result != 0)
					return result;

				result = x.FullName.CompareTo(y.FullName);
				return result;
			}
		}
	}
}
