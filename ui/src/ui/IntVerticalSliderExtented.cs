using System;
using aux;
using UnityEngine;
using iGUI;
using application.logic;

namespace ui
{
	/// <summary>
	/// Int vslider extended.
	/// </summary>
	public sealed class IntVerticalSliderExtented : iGUIIntVerticalSlider
	{
		[NonSerialized]
		private EventType backupEvent;

		/// <summary>
		/// Start this instance.
		/// </summary>
		private void Start()
		{
			FeaturesController.Instance.CurrentStateChanged += StateChangedHandler;
		}

		/// <summary>
		/// Input is accepted only when the slider is neither passive nor blocked.
		/// </summary>
		public bool Active { get { return !Passive && !Blocked; } }

		public bool Passive { private get; set; }

		public bool Blocked { private get; set; }

		/// <summary>
		/// Handles blocked state of the slider after the current state was changed.
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		private void StateChangedHandler (ScreensEnum from, ScreensEnum to)
		{
			Blocked = to == ScreensEnum.MEASSAGE_BOX
				|| to == ScreensEnum.MODAL_BOX;
		}

		protected override void beforeDraw ()
		{
			backupEvent = iGUIElement.e.type;

			// Repaint and layout pass through so the slider keeps drawing while inactive.
			if (!Active
			    && iGUIElement.e.type != EventType.Repaint
			    && iGUIElement.e.type != EventType.Layout
			    && iGUIElement.e.type != EventType.Used
			    && iGUIElement.e.type != EventType.Ignore
			) {
				iGUIElement.e.type = EventType.Ignore;
			}
			base.beforeDraw ();
		}

		protected override void afterDraw ()
		{
			if (!Active) {
				// Puts back the event type for the rest of the GUI pass.
				iGUIElement.e.type = backupEvent;
			}
			base.afterDraw ();
		}
	}
}
