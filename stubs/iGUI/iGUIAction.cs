// Stand-in for the GUI asset iGUI: iGUIAction (a behaviour an element runs on its events), iGUIUtil (rectangle scaling) and the view model base.
using System;
using System.Collections;
using UnityEngine;

namespace iGUI
{
	/// <summary>A behaviour that elements run on their events: init once for its element, then act for each event.</summary>
	public class iGUIAction : MonoBehaviour
	{
		/// <summary>The element that ran the action last.</summary>
		[NonSerialized]
		public iGUIElement caller;

		/// <summary>Seconds to wait between the event and act.</summary>
		public float delay;

		[NonSerialized]
		private bool initialized;

		public virtual void init(iGUIElement caller)
		{
		}

		public virtual void act(iGUIElement caller)
		{
		}

		internal void initFor(iGUIElement element)
		{
			caller = element;
			if (!initialized)
			{
				initialized = true;
				init(element);
			}
		}

		/// <summary>Runs act for the element, after delay seconds when one is set.</summary>
		public void startActRoutine(iGUIElement element)
		{
			initFor(element);
			if (delay > 0f && isActiveAndEnabled)
			{
				StartCoroutine(actRoutine(element));
			}
			else
			{
				act(element);
			}
		}

		private IEnumerator actRoutine(iGUIElement element)
		{
			yield return new WaitForSeconds(delay);
			act(element);
		}
	}

	public static class iGUIUtil
	{
		/// <summary>The rectangle scaled by factor about the pivot.</summary>
		public static Rect scaleRect(Rect r, Vector2 pivot, float factor)
		{
			return scaleRect(r, pivot, factor, factor);
		}

		public static Rect scaleRect(Rect r, Vector2 pivot, float factorX, float factorY)
		{
			return new Rect(pivot.x + (r.x - pivot.x) * factorX, pivot.y + (r.y - pivot.y) * factorY, r.width * factorX, r.height * factorY);
		}

		public static Vector2 scalePoint(Vector2 p, Vector2 pivot, float factor)
		{
			return new Vector2(pivot.x + (p.x - pivot.x) * factor, pivot.y + (p.y - pivot.y) * factor);
		}
	}

	/// <summary>A list of strings shown through one element of type T each.</summary>
	public abstract class AbstractStringArrayViewModel<T> where T : iGUIElement
	{
	}
}
