using aux;
using ui.common;
using ui.screens;
using UnityEngine;
using amazon.lib.Notifier;

namespace collaboration
{
	/// <summary>
	/// The bottom panel of a user who shares their camera (the master): stops the sharing, and
	/// shows when an observer asks for the control, which it can hand over.
	/// </summary>
	public sealed class iGUICollaborationAdminPanelWindow : PanelChild
	{
		[SerializeField] private Element stopSharingButton;
		[SerializeField] private Element giveControlButton;
		[SerializeField] private iGUI.iGUIElement requestControlIndicator;

		protected override void Awake()
		{
			base.Awake();
			if (stopSharingButton != null)
				stopSharingButton.clickCallback += () =>
				{
					var client = Singleton<NetworkControl>.Instance.Client;
					if (client != null)
						client.OpCameraShare_BreakMaster();
				};
			if (giveControlButton != null)
				giveControlButton.clickCallback += GiveControl;
			SetRequestControlStatus(false);
		}

		/// <summary>
		/// Shows (or hides) that an observer asks for the control.
		/// </summary>
		public void SetRequestControlStatus(bool requested)
		{
			if (requestControlIndicator != null)
				requestControlIndicator.setEnabled(requested);
			if (giveControlButton != null)
				giveControlButton.Passive = !requested;
		}

		private void GiveControl()
		{
			var client = Singleton<NetworkControl>.Instance.Client;
			if (client == null || client.CurrentEvvirelRoom == null)
				return;
			foreach (var user in client.CurrentEvvirelRoom.Users.Values)
			{
				if (user != null && !user.IsLocal && user.CameraShare_SwapRequest)
				{
					client.OpCameraShare_SwapSlave(user);
					break;
				}
			}
			SetRequestControlStatus(false);
		}

		public override void Minimize()
		{
		}

		public override void Open()
		{
		}
	}

	/// <summary>
	/// The bottom panel of a user who follows another user's camera (an observer): asks the master
	/// for the control (or takes the request back) and leaves the sharing.
	/// </summary>
	public sealed class iGUICollaborationUserPanelWindow : PanelChild
	{
		[SerializeField] private ToggleButton requestControlButton;
		[SerializeField] private Element leaveButton;

		protected override void Awake()
		{
			base.Awake();
			if (requestControlButton != null)
				requestControlButton.clickCallback += ToggleRequest;
			if (leaveButton != null)
				leaveButton.clickCallback += () =>
				{
					var master = Master;
					if (master != null)
						Singleton<NetworkControl>.Instance.Client.OpCameraShare_BreakFromMaster(master);
				};
		}

		private NetworkUser Master
		{
			get
			{
				var client = Singleton<NetworkControl>.Instance.Client;
				return client == null || client.LocalUser == null ? null : client.LocalUser.CameraShare_Master;
			}
		}

		private void ToggleRequest()
		{
			var master = Master;
			if (master == null)
				return;
			var client = Singleton<NetworkControl>.Instance.Client;
			if (requestControlButton.IsOn)
				client.OpCameraShare_Request_Swap_Cancel(master);
			else
				client.OpCameraShare_Request_Swap(master);
			requestControlButton.Toggle();
		}

		public override void Minimize()
		{
		}

		public override void Open()
		{
			if (requestControlButton != null)
				requestControlButton.Off();
		}
	}
}
