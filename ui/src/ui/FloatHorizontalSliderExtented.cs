using aux;
using System;
using UnityEngine;
using iGUI;
using application.logic;

using ui.common;

namespace ui
{
	/// <summary>
	/// Float hslider extended.
	/// </summary>
	public sealed class FloatHorizontalSliderExtented : iGUIFloatHorizontalSlider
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

		private bool Blocked { get; set; }

		/// <summary>
		/// Handles blocked state of the slider after the current state was changed.
		/// </summary>
		/// <param name="from"></param>
		/// <param name="to"></param>
		private void StateChangedHandler (application.logic.ScreensEnum from, application.logic.ScreensEnum to)
		{
			// Blocked while a message or modal box is the current state, cleared on any other
			// state.
			Blocked = to == application.logic.ScreensEnum.MEASSAGE_BOX
				   || to == application.logic.ScreensEnum.MODAL_BOX;
		}

		protected override void beforeDraw ()
		{
			// The real event type is kept so afterDraw can put it back for elements drawn later.
			backupEvent = iGUIElement.e.type;			if (Blocked
			    && iGUIElement.e.type != EventType.Repaint
			    && iGUIElement.e.type != EventType.Layout
			    && iGUIElement.e.type != EventType.Used
			    && iGUIElement.e.type != EventType.Ignore
			) {
				// Input events become Ignore, so the slider does not react; repaint and layout
				// still pass.
				iGUIElement.e.type = EventType.Ignore;
			}
			base.beforeDraw ();
		}

		protected override void afterDraw ()
		{
			// Restores the event only when blocked, because only then was it replaced.
			if (Blocked) {				iGUIElement.e.type = backupEvent;
			}
			base.afterDraw ();
		}
	}
}
