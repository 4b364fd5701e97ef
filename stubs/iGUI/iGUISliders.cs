// Stand-in for the GUI asset iGUI: the float and int sliders, horizontal and vertical, dragged with the mouse.
using System;
using UnityEngine;

namespace iGUI
{
	/// <summary>The common slider: the mouse pressed on it and dragged sets the value from its position along the
	/// slider (kept within min and allowedMax); valueChangeCallback tells each change, dragEndCallback the release.</summary>
	public abstract class iGUISlider : iGUIElement
	{
		public GUIStyle style = new GUIStyle();

		[NonSerialized, HideInInspector] public iGUIEventCallback valueChangeCallback;
		[NonSerialized, HideInInspector] public iGUIEventCallback dragEndCallback;
		public iGUIAction[] onValueChange = new iGUIAction[0];
		public iGUIAction[] onDragEnd = new iGUIAction[0];

		[NonSerialized]
		private bool dragging;

		protected abstract bool vertical { get; }

		internal abstract float floatMin { get; }
		internal abstract float floatMax { get; }
		internal abstract float floatAllowedMax { get; }

		/// <summary>Takes the value the mouse points at; true when the stored value changed.</summary>
		internal abstract bool takeValue(float v);

		/// <summary>The value the mouse position stands for.</summary>
		private float valueAt(Vector2 mouse)
		{
			float t = vertical
				? (rect.height > 0f ? (mouse.y - rect.y) / rect.height : 0f)
				: (rect.width > 0f ? (mouse.x - rect.x) / rect.width : 0f);
			float v = Mathf.Lerp(floatMin, floatMax, Mathf.Clamp01(t));
			return Mathf.Clamp(v, Mathf.Min(floatMin, floatAllowedMax), floatAllowedMax);
		}

		public override void refreshRect()
		{
			base.refreshRect();
			initActions(onValueChange);
			initActions(onDragEnd);
		}

		private void notify(iGUIEventCallback callback, iGUIAction[] actions)
		{
			if (callback != null)
			{
				callback(this);
			}
			if (actions == null)
			{
				return;
			}
			foreach (iGUIAction action in actions)
			{
				if (action != null)
				{
					action.startActRoutine(this);
				}
			}
		}

		protected override void customDraw()
		{
			Event ev = e;
			switch (ev.type)
			{
				case EventType.MouseDown:
					if (acceptsInput() && rect.Contains(ev.mousePosition))
					{
						dragging = true;
						if (takeValue(valueAt(ev.mousePosition)))
						{
							notify(valueChangeCallback, onValueChange);
						}
						ev.Use();
					}
					break;
				case EventType.MouseDrag:
					if (dragging && acceptsInput())
					{
						if (takeValue(valueAt(ev.mousePosition)))
						{
							notify(valueChangeCallback, onValueChange);
						}
						ev.Use();
					}
					break;
				case EventType.MouseUp:
					if (dragging)
					{
						dragging = false;
						ev.Use();
						notify(dragEndCallback, onDragEnd);
					}
					break;
				case EventType.Repaint:
					if (style != null)
					{
						style.Draw(rect, label, isMouseOver, dragging, false, false);
					}
					break;
			}
		}
	}

	public abstract class iGUIFloatSlider : iGUISlider
	{
		public float value;
		public float min;
		public float max = 1f;
		public float allowedMax = float.MaxValue;

		/// <summary>The value the user dragged to last.</summary>
		[NonSerialized]
		public float newValue;

		internal override float floatMin { get { return min; } }
		internal override float floatMax { get { return max; } }
		internal override float floatAllowedMax { get { return Mathf.Min(max, allowedMax); } }

		/// <summary>Sets the value from code, without the change callbacks.</summary>
		public void setValue(float v)
		{
			value = v;
			newValue = v;
		}

		internal override bool takeValue(float v)
		{
			newValue = v;
			if (Mathf.Approximately(value, v))
			{
				return false;
			}
			value = v;
			return true;
		}
	}

	public abstract class iGUIIntSlider : iGUISlider
	{
		public int value;
		public int min;
		public int max = 10;

		internal override float floatMin { get { return min; } }
		internal override float floatMax { get { return max; } }
		internal override float floatAllowedMax { get { return max; } }

		/// <summary>Sets the value from code, without the change callbacks.</summary>
		public void setValue(int v)
		{
			value = v;
		}

		internal override bool takeValue(float v)
		{
			int rounded = Mathf.RoundToInt(v);
			if (rounded == value)
			{
				return false;
			}
			value = rounded;
			return true;
		}
	}

	public class iGUIFloatHorizontalSlider : iGUIFloatSlider
	{
		protected override bool vertical { get { return false; } }
	}

	public class iGUIFloatVerticalSlider : iGUIFloatSlider
	{
		protected override bool vertical { get { return true; } }
	}

	public class iGUIIntHorizontalSlider : iGUIIntSlider
	{
		protected override bool vertical { get { return false; } }
	}

	public class iGUIIntVerticalSlider : iGUIIntSlider
	{
		protected override bool vertical { get { return true; } }
	}
}
