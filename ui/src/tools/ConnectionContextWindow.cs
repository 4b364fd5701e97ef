/*
 * Pops up a menu for choosing the 3D navigation device mode. A SpaceWare event with the menu bit
 * set shows the menu at the mouse cursor, provided InputSpaceWare reports a device. Each Object,
 * Camera, Target and Helicopter button writes its mode into the current settings and hides the
 * menu, and the properties button opens the device's property dialog. From Start on, mode changes
 * from settings update the toggles so the current mode's buttons appear pushed.
 */
using System;
using iGUI;
using UnityEngine;
using aux;
using settings;

namespace tools
{
	[RequireComponent(typeof(iGUIElement))]
	public class ConnectionContextWindow : MonoBehaviour
	{

		/// <summary>
		/// Each mode has two buttons with the same effect, and any of these fields may be left
		/// unassigned.
		/// </summary>
		public iGUIToggleButtonExtented objectMode1;
		public iGUIToggleButtonExtented objectMode2;
		public iGUIToggleButtonExtented cameraMode1;
		public iGUIToggleButtonExtented cameraMode2;
		public iGUIToggleButtonExtented targetMode1;
		public iGUIToggleButtonExtented targetMode2;
		public iGUIToggleButtonExtented helicopterMode1;
		public iGUIToggleButtonExtented helicopterMode2;
		public iGUIToggleButtonExtented properties1;
		
		/// <summary>
		/// This is the iGUIElement on this object, fetched in Awake; its enabled flag is the menu's
		/// visibility.
		/// </summary>
		private iGUIElement holder;

		public bool Visible
		{
			get { return this.holder.enabled; }
			set
			{
				// Showing requires a device to exist, so without one a true value turns into
				// false; hiding is always allowed.
				value &= InputSpaceWare.Exist;

				// The menu moves to the cursor on every show request, even when it is already
				// visible.
				if (value)
					Position = CursorPosition;

				if (Visible == value)
					return;

				this.holder.setEnabled(value);

			}
		}

		public Vector2 Position
		{
			get
			{
				// The getter returns the centre of the unscaled absolute rect, and the setter
				// skips values equal to that centre.
				return holder.getAbsoluteRectNonScaled().center;
			}
			set
			{
				if (Position == value)
					return;
				holder.setPosition(value);
			}
		}
		
	    private void Awake()
	    {
			holder = GetComponent<iGUIElement>();

			// Subscription happens in Awake, so menu-button events can arrive before Start has
			// synced the toggles.
			Events.Subscribe<SpaceWareEvent>(this.OnSpaceWareEvent);

			if (objectMode1 != null) objectMode1.clickCallback += element =>
			{
				// This callback only writes the setting and hides the menu; the toggle states are
				// refreshed by NavigateSpaceWareModeChangeHandler.
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Object;
				Visible = false;
			};
			if (objectMode2 != null) objectMode2.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Object;
				Visible = false;
			};

			if (cameraMode1 != null) cameraMode1.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Camera;
				Visible = false;
			};
			if (cameraMode2 != null) cameraMode2.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Camera;
				Visible = false;
			};

			if (targetMode1 != null) targetMode1.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Target;
				Visible = false;
			};
			if (targetMode2 != null) targetMode2.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Target;
				Visible = false;
			};

			if (helicopterMode1 != null) helicopterMode1.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
				Visible = false;
			};
			if (helicopterMode2 != null) helicopterMode2.clickCallback += element =>
			{
				Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode = Navigation3dConnexionModeEnum.Helicopter;
				Visible = false;
			};
			if (properties1 != null) properties1.clickCallback += element =>
			{
				// Opens the device's own property dialog instead of changing a mode.
				InputSpaceWare.ShowPropertyDialog();
				Visible = false;
			};
	    }

		private void Start()
		{
			// Subscribe first, then apply the current mode once so the toggles start in sync.
			Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionModeChanged += NavigateSpaceWareModeChangeHandler;
			this.NavigateSpaceWareModeChangeHandler(Singleton<SettingsService>.Instance.CurrentSettings.Navigation3dConnexionMode);
		}

		private Vector2 CursorPosition
		{
			// Unity sets Event.current only while GUI events are processed, so this reads the
			// mouse position of the event being handled.
			get { return Event.current.mousePosition; }
		}

		private void NavigateSpaceWareModeChangeHandler(Navigation3dConnexionModeEnum mode)
		{
			// For the given mode both of its buttons are pushed and all others are set to normal;
			// properties1 keeps its state.
			if (objectMode1 != null) objectMode1.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Object ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (objectMode2 != null) objectMode2.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Object ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (targetMode1 != null) targetMode1.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Target ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (targetMode2 != null) targetMode2.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Target ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (cameraMode1 != null) cameraMode1.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Camera ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (cameraMode2 != null) cameraMode2.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Camera ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (helicopterMode1 != null) helicopterMode1.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Helicopter ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
			if (helicopterMode2 != null) helicopterMode2.CurrentState = (int)(mode == Navigation3dConnexionModeEnum.Helicopter ? iGUIToggleButtonExtented.ButtonState.PushedState : iGUIToggleButtonExtented.ButtonState.NormalState);
		}

		private void OnSpaceWareEvent(SpaceWareEvent ev)
		{
			// Other bits are ignored, and this event only ever shows the menu; hiding happens when
			// a button is clicked or Visible is set to false.
			if ((ev.buttons & (1 << 30)) != 0) // Show Menu Button
			{
				this.Visible = true;
			}
		}
    }
}
