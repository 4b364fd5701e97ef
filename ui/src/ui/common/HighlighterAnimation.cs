/*
 * Flashes an IHighlighter by switching it between highlighted and restored every 1/frameRate
 * seconds, for duration seconds or without end when loop is set. For example frameRate 4 and
 * duration 5 give a switch every 0.25 s for about 20 switches. Turning Active off restores the
 * normal look.
 */
using UnityEngine;

namespace ui.common
{
	[RequireComponent(typeof(IHighlighter))]
	public class HighlighterAnimation : MonoBehaviour
	{
		IHighlighter highlighter;

		public bool loop;
		public float duration = 5f;
		public float frameRate = 4f;

		float flashTime;
		float totalTime;

		void Awake()
		{
			highlighter = GetComponent<IHighlighter>();
			enabled = false;
		}

		public bool Active
		{
			get { return enabled; }
			set
			{
				if (enabled == value)
					return;

				if (value)
				{
					totalTime = duration;
					flashTime = 1f / frameRate;
				}
				else
				{
					highlighter.Restore();
				}

				enabled = value;
			}
		}

		void Update()
		{
			if (flashTime < 0)
			{
				if (highlighter.Hightlighted)
					highlighter.Restore();
				else
					highlighter.HighLight();
				flashTime = 1f / frameRate;
			}

			// Once time runs out this switches itself off, which restores the highlighter.
			Active = totalTime > 0;

			flashTime -= Time.deltaTime;
			if (!loop)
				totalTime -= Time.deltaTime;
		}
	}
}
