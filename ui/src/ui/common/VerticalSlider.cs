/*
 * Vertical slider drawn with its own slider and thumb GUIStyles, which maps a value between start
 * and end onto the track height. Setting IsDragging records the current value and mouse offset.
 * Each MouseDrag event then sets Value to that start value plus the mouse movement converted by
 * ValuesPerPixel. Setting Value first asks the ShouldChangeValue handlers, then raises
 * OnValueWasChanged with the old and new values. Setting ValueSilent does neither.
 */
using UnityEngine;
using System;

namespace ui.common
{
	public sealed class VerticalSlider : Area
	{
		Action<float, float> onValueWasChanged;
		
		public event Action<float, float> OnValueWasChanged
		{
			add { onValueWasChanged += value; }
			remove { onValueWasChanged -= value; }
		}
		
		Func<float, float, bool> shouldChangeValue;
		
		public float ValueSilent { private get; set; }
		public float Value 
		{
			get
			{
				return ValueSilent;
			}
			set 
			{
				if (ValueSilent == value)
				{
					return;
				}
				float oldValue = ValueSilent;
				// With several handlers subscribed, a multicast Func returns only the last
				// handler's answer.
				if (shouldChangeValue != null && !shouldChangeValue(oldValue, value))
				{
					return;
				}
				ValueSilent = value;
				if (onValueWasChanged != null)
				{
					onValueWasChanged(oldValue, ValueSilent);
				}
			}
		}
		
		public event Func<float, float, bool> ShouldChangeValue
		{
			add { shouldChangeValue += value; }
			remove { shouldChangeValue -= value; }
		}
		
		[SerializeField]
		float start;
		[SerializeField]
		float end;
		
		[SerializeField] GUIStyle slider;
		[SerializeField] GUIStyle thumb;
		float dragStartValue;
		float dragStartMouseOffset;
		bool _isDraging;
		public bool IsDragging
		{
			get { 
				return _isDraging;
			}
			set { 
				if (_isDraging == value)
				{
					return;
				}
				_isDraging = value;
				// Both values are recorded when dragging starts and again when it stops.
				dragStartValue = Value;
				dragStartMouseOffset = LocalMousePosition;
			}
		}
	
		protected override void EventDispatcher(EventType eventTypeForControl)
		{
			base.EventDispatcher(eventTypeForControl);
			if (!Visible)
			{
				return;
			}
			switch (eventTypeForControl)
			{
				case EventType.MouseDrag:
					MouseDrag();
					break;
				case EventType.Repaint:
					Repaint();
					break;
			}
		}
		
		void MouseDrag()
		{
			if (!IsDragging)
			{
				return;
			}
			GUI.changed = true;
			// Example: with 2 pixels per unit, dragging 30 pixels down from a start value of 10
			// gives 25, which is then clamped to the range.
			float localOffset = LocalMousePosition - dragStartMouseOffset;
			// The offset is measured from the point where the drag started.
			Value = Clamp(dragStartValue + localOffset / ValuesPerPixel());
		}
		
		void Repaint()
		{
			slider.Draw(rect, GUIContent.none, Id);
			thumb.Draw(ThumbRect(), GUIContent.none, Id);
		}
		
		Rect ThumbRect()
		{
			var vpp = ValuesPerPixel();
			// The thumb's top is the track top plus padding plus (value - start) pixels per unit;
			// for example, value 50 with 2 pixels per unit sits 100 pixels down.
			return new Rect(rect.x + slider.padding.left, 
							(ClampedCurrentValue - start) * vpp + rect.y + slider.padding.top,
							rect.width - slider.padding.horizontal, 
							ThumbSize
			);
		}
		
		float ValuesPerPixel()
		{
			// Gives pixels of travel per unit of value. Example: height 220, vertical padding 10,
			// thumb 10, start 0 and end 100 give 2.
			return (rect.height - slider.padding.vertical - ThumbSize) / (end - start);
		}
		
		float ClampedCurrentValue
		{
			get
			{
				return Clamp(Value);
			}
		}
		
		float Clamp(float value)
		{
			// The bounds are ordered, so the clamp works even when end is less than start.
			return Mathf.Clamp(value, MinValue, MaxValue);
		}
		
		float MaxValue
		{
			get
			{
				return Mathf.Max(start, end);
			}
		}
		
		float MinValue
		{
			get
			{
				return Mathf.Min(start, end);
			}
		}
		
		float ThumbSize
		{
			get
			{
				// A fixedHeight of 0 falls back to the thumb's vertical padding.
				if (thumb.fixedHeight != 0)	
				{
					return thumb.fixedHeight;
				}
				return thumb.padding.vertical;
			}
		}
		
		float LocalMousePosition
		{
			get
			{
				Vector2 mousePosition = iGUI.iGUIElement.e.mousePosition;
				
				// Measured from the track centre; only differences are used, so the choice of
				// origin cancels out.
				return mousePosition.y - rect.center.y;
			}
		}
		
		public override void onCreate()
		{
			base.onCreate();
			// A newly created slider starts with blank styles.
			slider = new GUIStyle(GUIStyle.none);
			thumb = new GUIStyle(GUIStyle.none);
		}
		
		protected override void Awake()
		{
			base.Awake();
		}
		
		protected override void Start()
		{
			base.Start();
		}
	}
}
