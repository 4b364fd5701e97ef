/*
 * Shows one networked user as an item in a camera-sharing collaboration list and turns clicks on
 * it into join, swap or switch-session requests. Assigning a user through Initialize or person, or
 * any subscribed network event, runs DetermineState, which maps the two users' camera-share roles
 * to a StateEnum. The State setter raises StateChanged and redraws through UpdateUI. UpdateUI sets
 * the colours, the name labels and the one action element for that state, then fetches account
 * info to load the avatar. Network subscriptions last from OnEnable until OnDisable or OnDestroy.
 */
using System;
using System.Collections.Generic;
using aux;
using amazon.lib.Notifier;
using iGUI;
using UnityEngine;

namespace collaboration
{
	[RequireComponent(typeof(iGUIPanel))]
	public class CollaborationUserElement2 : MonoBehaviour 
	{
		/// <summary>
		/// The member order matters: UpdateActionUI uses each value's integer position as an index
		/// into actionElements.
		/// </summary>
		public enum StateEnum
		{
			Unknown,

			Buzy, //'I am in some session' or 'Control requests limit'
			Free,
			IsRequestingToJoin,

			AnotherSessionAdminFree,
			AnotherSessionAdminBuzy,
			AnotherSessionUser,
			TheSameSessionAdmin,
			TheSameSessionUser,
			HaveSentRequestToSwap
		}

		public iGUIPanel backgroundCollaborationStatusHolder;

		public Texture2D defaultAvatarImage;
		public iGUIImage avatar;
		public iGUIImage avatarBorder;
		public iGUIImage avatarBackground;

		public ui.text.TextControl textLabel;
		public ui.text.TextControl secondTextLabel;
		public ui.text.TextControl requestingElement;

		public List<ui.common.Element> actionElements;

		public Action OnSelectorClick = () => {};

		public Color backgroundTheSameSessionColor = Color.green;
		public Color backgroundHaveSentRequestToSwap = Color.blue;
		public Color backgroundDefaultColor = Color.white;

		public Color defaultTextColor = new Color32(76,76,76,255);

		Coroutine getUserInfoCoroutine;

		/// <summary>
		/// Also becomes the GameObject name, so the object can be found by user id or by
		/// NoOnlineUsersId.
		/// </summary>
		string _id;
		public string id
		{
			get { return _id; }
			protected set
			{ 
				if (_id == value)
					return;
				_id = value; 
				gameObject.name = _id;
			}
		}

		public iGUIPanel Holder { get; private set; }

		void Awake()
		{
			Holder = GetComponent<iGUIPanel>();
			id = NoOnlineUsersId;

			// Every action element shares the same handler; Selector picks what to do from State,
			// not from which element was clicked.
			foreach (var actionElement in actionElements)
			{
				if (actionElement != null)
					actionElement.clickCallback += Selector;
			}
		}

		void OnEnable()
		{
			Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates += UpdateState2;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined += UpdateState;
			Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved += UpdateState;

			Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel += UpdateState;
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap += UpdateState;
			Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel += UpdateState;
		}

		void Unsubscribe()
		{
			// The singleton or its client may already be gone during teardown, so removal is
			// skipped then rather than failing.
			if (Singleton<NetworkControl>.Instance != null && Singleton<NetworkControl>.Instance.Client != null)
			{
				Singleton<NetworkControl>.Instance.Client.NetworkUser_SyncStates -= UpdateState2;
				Singleton<NetworkControl>.Instance.Client.NetworkUser_Joined -= UpdateState;
				Singleton<NetworkControl>.Instance.Client.NetworkUser_Leaved -= UpdateState;

				Singleton<NetworkControl>.Instance.Client.CameraShare_AnswerJoin_Cancel -= UpdateState;
				Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap -= UpdateState;
				Singleton<NetworkControl>.Instance.Client.CameraShare_RequestSwap_Cancel -= UpdateState;
			}
		}

		void OnDisable()
		{
			Unsubscribe();
		}

		void OnDestroy()
		{
			Unsubscribe();
			// Releases the avatar texture that RefreshUI set through TextureCache.
			TextureCache.UnuseTexture(avatar);
		}

		public const string NoOnlineUsersId = "NoOnlineUsers";
		public void Initialize(NetworkUser user)
		{
			// The local user is never shown as a list entry; this element becomes the placeholder
			// and keeps its current person.
			if (user != null && user.IsLocal)
			{
				id = NoOnlineUsersId;
			}
			else
			{
				person = user;
			}
		}
			
		NetworkUser _user;
		public NetworkUser person
		{
			get { return _user; }

			private set
			{
				if (_user == value)
					return;
				
				_user = value;
				// Clearing the user keeps the previous id and GameObject name.
				id = _user == null ? id : _user.UserId;

				var newState = DetermineState();
				// The State setter returns early when the value is unchanged, so the new user's
				// name and colours are drawn here in that case.
				if (State == newState)
					UpdateUI();
				else
					State = newState;

				if (UserChanged != null)
					UserChanged(_user);
			}
		}

		public event Action<NetworkUser> UserChanged;

		NetworkUser localUser
		{
			get { return Singleton<NetworkControl>.Instance.Client.LocalUser; }
		}

		NetworkUser localUserMaster
		{
			get { return localUser.CameraShare_Master; }
		}

		NetworkUser personMaster
		{
			get { return person.CameraShare_Master; }
		}

		void Selector()
		{	
			Debug.LogFormat("click callback: {0}", State);

			switch (State)
			{
			// Only Free, HaveSentRequestToSwap, AnotherSessionAdminFree and AnotherSessionUser
			// trigger an action; other states only raise OnSelectorClick.
			case StateEnum.Free:
				SendRequestToJoin();
				break;

			case StateEnum.HaveSentRequestToSwap:
				AcceptRequestToSwap();
				break;

			case StateEnum.AnotherSessionAdminFree: //fall
			case StateEnum.AnotherSessionUser:
				JoinToSession();
				break;
			}

			OnSelectorClick();
		}

		public void SendRequestToJoin()
		{
			// Sends only while both the network user and this element still report Free, so a
			// stale click sends nothing.
			if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Free || State != StateEnum.Free)
				return;
			
			Debug.LogFormat("Send request to join: {0} ({1} {2})", person.UserId, person.FirstName, person.LastName);
			Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join(person);
			// Recomputed right away instead of waiting for the next sync event.
			State = DetermineState();
		}

		void AcceptRequestToSwap()
		{
			if (person == null || person.IsLocal || person.CameraShare_State != NetworkUser.CameraShareState.Slave)
				return;

			Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave(person);
		}

		void JoinToSession()
		{
			if (person == null)
				return;
				
			// A slave entry leads to its master: clicking a user in another session joins that
			// session's admin.
			var master = (person.CameraShare_State == NetworkUser.CameraShareState.Master) ? person : person.CameraShare_Master;
			if (master.IsLocal || master.CameraShare_State != NetworkUser.CameraShareState.Master)
				return;

			// A local user who is already a slave in a session must confirm before the switch;
			// otherwise the join is sent at once.
			if (localUser.CameraShare_State == NetworkUser.CameraShareState.Slave)
			{
				Singleton<MessageBoxWindow>.Instance.ShowConfirmation(UserText.CollaborationSwitchToAnotherSession, 
					(ok) =>
					{
						if (ok)
							Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
					});
			}
			else
			{
				Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
			}
		}

		void UpdateState2()
		{
			// Unity's == reports a destroyed component as null, so events that still arrive after
			// destruction are ignored.
			if (this == null)
				return;

			State = DetermineState();
		}

		void UpdateState(NetworkUser user)
		{
			if (this == null)
				return;

			// Join, leave, cancel and swap events about other users don't affect this entry.
			if (person != user)
				return;
			
			State = DetermineState();
		}
			
		StateEnum _state;
		public StateEnum State
		{
			get { return _state; }
			set
			{
				if (_state == value) 
					return;
				
				// Handlers run before the field changes, so during the callback State still
				// returns the old value.
				if (StateChanged != null)
					StateChanged(_state, value, person);
				
				_state = value;
				UpdateUI();
			}
		}

		public Action<StateEnum, StateEnum, NetworkUser> StateChanged;

		StateEnum DetermineState()
		{
			if (person == null)
				return StateEnum.Unknown;

			// Every user reads Unknown until the viewer scene is present on the cloud.
			var sceneIsReady = LoadedProject.Instance != null && LoadedProject.Instance.Prj4_IsViewerScenePresentOnCloud();
			if (!sceneIsReady) //'Project download is not complete yet'
				return StateEnum.Unknown;
				
			switch (person.CameraShare_State)
			{
			case NetworkUser.CameraShareState.Free:
				// Example: person Free with 2 pending join requests and the local user Master or
				// Free gives IsRequestingToJoin; with 0 requests it gives Free; if the local user
				// is a slave it gives Buzy.
				if (localUser.CameraShare_State == NetworkUser.CameraShareState.Master || localUser.CameraShare_State == NetworkUser.CameraShareState.Free)
					return (person.CameraShare_JoinRequests > 0) ? StateEnum.IsRequestingToJoin : StateEnum.Free;
				
				return StateEnum.Buzy; //'User is presently working on another session'
				
			case NetworkUser.CameraShareState.Ignore: //'Control requests limit'
				return StateEnum.Buzy;
				
			case NetworkUser.CameraShareState.Master:
				if (person == localUserMaster)
					return StateEnum.TheSameSessionAdmin; //'Admin for this session'

				return (localUser.CameraShare_State == NetworkUser.CameraShareState.Master) ? 
					StateEnum.AnotherSessionAdminBuzy : //'User is presently working on another session'
					StateEnum.AnotherSessionAdminFree; //'Join to admin of this session'

			case NetworkUser.CameraShareState.Slave:
				// Same session means the person's master is either the local user or the local
				// user's master.
				if (personMaster != localUser && personMaster != localUserMaster) //is not the same session or is not in curent session
					return StateEnum.AnotherSessionUser; //'User belongs to another session' 

				if (person.CameraShare_SwapRequest) //requested the admin
					return StateEnum.HaveSentRequestToSwap; //'Want to work instead of you here. Accept?' 

				return StateEnum.TheSameSessionUser; //'User is already in your session'

			default:
				return StateEnum.Unknown;
			}
		}
			
		void UpdateUI()
		{
			requestingElement.Style.normal.textColor = defaultTextColor;
			textLabel.Style.normal.textColor = defaultTextColor;
			
			// True when the person is the local user's master or shares a master with the local
			// user or has the local user as master.
			var isCurrentSessionAdmin = localUserMaster == person || ((person != null && personMaster != null) && (localUser == personMaster || localUserMaster == personMaster));
		
			// Stays white here; the status colour goes on backgroundCollaborationStatusHolder in
			// UpdateBackgroundStatusColor.
			Color color = Color.white;
			if (person != null && requestingElement != null)
			{
				if (person.CameraShare_SwapRequest)
				{
					if (isCurrentSessionAdmin) //'Want to work instead of you here. Accept?' 
					{
						requestingElement.Style.normal.textColor = backgroundHaveSentRequestToSwap;
						textLabel.Style.normal.textColor = backgroundHaveSentRequestToSwap;
					}
				}
					
				// Shown for a swap request in the local user's session, or while the person is
				// requesting to join.
				requestingElement.setEnabled(person.CameraShare_SwapRequest == true && isCurrentSessionAdmin == true || State == StateEnum.IsRequestingToJoin);
				requestingElement.Value = string.Format(State != StateEnum.IsRequestingToJoin ? "Requesting control" : "Connecting"); 
			}

			// Runs after requestingElement is enabled or disabled, because SetUserName picks its
			// layout from that flag.
			SetUserName(person);

			Holder.backgroundColor = color;
			avatarBackground.backgroundColor = color;

			//status background
			UpdateBackgroundStatusColor();

			UpdateNumberOfUsersUI();
			UpdateActionUI();

			// At most one account lookup runs at a time; a redraw during a pending lookup reuses
			// its result, which may belong to the previous person.
			if (getUserInfoCoroutine != null)
				return;

			// With no person an empty id is passed, and RefreshUI then shows the default avatar.
			var coroutine = Singleton<services.AccountController>.Instance.GetUserInfo(person == null ? string.Empty : person.UserId, (info) =>
			{
				RefreshUI(info);
				getUserInfoCoroutine = null;
			});
			getUserInfoCoroutine = StartCoroutine(coroutine);
		}

		void UpdateBackgroundStatusColor()
		{
			var color = backgroundDefaultColor;

			// Uses a fresh DetermineState result, which can differ from State when called between
			// updates; a pending swap request overrides with its own colour.
			if (DetermineState() == StateEnum.TheSameSessionUser)
				color = backgroundTheSameSessionColor;
			else if (DetermineState() == StateEnum.TheSameSessionAdmin)
				color = backgroundTheSameSessionColor;

			if (State == StateEnum.HaveSentRequestToSwap)
				color = backgroundHaveSentRequestToSwap;
			
			backgroundCollaborationStatusHolder.backgroundColor = color;
		}

		void UpdateNumberOfUsersUI()
		{
			//ignored currently
		}
							
		void UpdateActionUI()
		{
			// Example: State Free is 2, so actionElements[2] is enabled and all others are
			// disabled; with fewer than 3 elements nothing changes.
			var state = (int)State;
			if (actionElements.Count <= state)
				return;

			var action = actionElements[state];
			actionElements.ForEach(e => { if (e != null) e.setEnabled(false); });
			if (action == null)
				return;
			action.setEnabled(true);
			// Unknown still shows its element but blocks it, so it cannot be clicked.
			action.Blocked = State == StateEnum.Unknown;
		}

		void RefreshUI(vim.UserInfo info)
		{
			// Falls back to the default image first, so a failed or missing download leaves no
			// earlier user's avatar.
			if (avatar != null)
				avatar.image = defaultAvatarImage;

			SetUserName(info);

			if (info == null || avatar == null)
				return;
			
			ProjectHelper.RequestToDownloadImage(info.AvatarUrl, true, FilterMode.Bilinear, (texture) =>
			{
				TextureCache.RefreshGameObjectTexture(avatar, texture, defaultAvatarImage);
			});
		}

		//name may be coming from different sources, 
		//so we need get this value from networkClient, not from the vim server
		void SetUserName(NetworkUser person)
		{
			if (person != null)
			{
				if (requestingElement.enabled)
				{
					textLabel.Value = string.Format("{0} {1}", person.FirstName, person.LastName);
					secondTextLabel.Value = string.Empty;
					secondTextLabel.setEnabled(false);
				}
				else
				{
					textLabel.Value = person.FirstName;
					secondTextLabel.Value = person.LastName;
					secondTextLabel.setEnabled(true);
				}
			}
			else
			{
				textLabel.Value = string.Empty;
				secondTextLabel.Value = string.Empty;
			}
		}

		void SetUserName(vim.UserInfo info)
		{
			if (info != null)
			{
				if (requestingElement.enabled)
				{
					// Shows nothing if the person was cleared while the account lookup was
					// running.
					textLabel.Value = person == null ? string.Empty : string.Format("{0} {1}", info.FirstName, info.LastName);
					secondTextLabel.Value = string.Empty;
					secondTextLabel.setEnabled(false);
				}
				else
				{
					textLabel.Value = info.FirstName;
					secondTextLabel.Value = info.LastName;
					secondTextLabel.setEnabled(true);
				}
			}
			else
			{
				textLabel.Value = string.Empty;
				secondTextLabel.Value = string.Empty;
			}
		}
	}
}
