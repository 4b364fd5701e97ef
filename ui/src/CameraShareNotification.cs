/*
 * Notification row for a collaboration user, offering a camera-share action that depends on a
 * state. Initialize stores the user and state, writes the name labels, enables the action element
 * for that state and starts an account lookup whose callback refreshes the name and avatar. A
 * click on an action element runs the network call for the current state and then raises
 * OnSelectorClick. A click anywhere on the row raises OnWholeElementClick. Several steps first
 * make sure the scene is loaded and only act on remote users in the expected camera-share state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using ui.common;
using amazon.lib.Notifier;
using ui.screens;
using ui.text;
using aux;
using application.logic;
using services;
using NetworkUser = amazon.lib.Notifier.NetworkUser;

public class CameraShareNotification : BaseNotification {
	
	public Color backgroundHaveSentRequestToSwap = Color.blue;
	public Color backgroundDefaultColor = Color.white;

	public iGUIPanel backgroundCollaborationStatusHolder;

	public TextControl textLabel;
    public TextControl secondTextLabel;

    public iGUIImage avatar;
	public iGUIImage avatarBorder;
	public iGUIImage avatarBackground;
	public UnityEngine.Texture2D defaultAvatarImage;
	public Color defaultTextColor = new Color (76, 76, 76);

	public Element WholeElement;
	public List<Element> actionElements;

	/// <summary>
	/// Both callbacks start as no-op delegates, so they can be invoked before anyone subscribes.
	/// </summary>
	public Action OnWholeElementClick = () => {};
	public Action OnSelectorClick = () => {};

    /// <summary>
    /// Non-null while an account-info lookup is running; it blocks a second UpdateUI until the
    /// callback clears it.
    /// </summary>
    private Coroutine getUserInfoCoroutine;

    /// <summary>
    /// Chooses how SetUserName(vim.UserInfo) fills the main label: the full name when a status line
    /// is shown, otherwise only the first name.
    /// </summary>
    private bool hasStatusLine;

	public enum StateEnum
	{
		Free = 0,
        AnotherSessionUser = 1,
		HaveSentRequestToSwap = 2,
        Empty = 3
	};

	NetworkUser _user;
	StateEnum _state;

	public iGUIPanel Holder{get; private set;}

	void Awake(){
		
		Holder = GetComponent<iGUIPanel>();

		// Every element in actionElements gets the same handler; which action runs is decided by
		// _state at click time, not by which element was clicked.
		if (WholeElement != null) {
			WholeElement.clickCallback += WholeElementClicked;
		}
		foreach (Element actionElem in actionElements) {
			if (actionElem != null) {
				actionElem.clickCallback += SetActionOnActionElement;
			}
		}
			
		Type = NotificationType.CameraShare;
	}

	private void WholeElementClicked(){
		this.OnWholeElementClick ();
	}

    public virtual void Initialize(NetworkUser user, StateEnum state) {
        _user = user;
        _state = state;

        hasStatusLine = false;

        SetUserName(user);
        UpdateUI(user, state);
    }

    public virtual void Initialize(NetworkUser user, StateEnum state, string statusLine)
    {
        _user = user;
        _state = state;
        
        hasStatusLine = true;

        SetUserName(user, statusLine);
        UpdateUI(user, state);

        // Value feeds BaseNotification.Equals, so two notifications for the same first name, last
        // name and status line count as duplicates. The overload without a status line leaves
        // Value as it was.
        Value = String.Format("{0}_{1}_{2}", user.FirstName, user.LastName, statusLine);
    }

	private void SetActionOnActionElement(){
		// StateEnum.Empty has no case, so in that state a click only raises OnSelectorClick.
		switch(_state){
		case StateEnum.Free:
			SendRequestToJoin ();
			break;
		case StateEnum.HaveSentRequestToSwap:
			AcceptRequestToSwap ();
			break;
        case StateEnum.AnotherSessionUser:
            JoinToSession(); 
            break;
		}

		OnSelectorClick ();
	}

	private void SendRequestToJoin(){
		Debug.Log ("SendRequestToJoin");
		// Only a remote user whose camera-share state is Free can be asked to join.
		if (_user == null || _user.IsLocal == true || _user.CameraShare_State != NetworkUser.CameraShareState.Free)
			return;
		Action<bool> loadPhotoScene = delegate(bool isLoaded) {
			if (isLoaded) {
				aux.Singleton<NetworkControl>.Instance.Client.OpCameraShare_Request_Join (_user);
			}
		};
		// The join request is sent only after the scene reports it is loaded; if loading fails,
		// nothing is sent.
		SceneScreen.LoadTheSceneIfNotLoaded (loadPhotoScene);
	}

	private void AcceptRequestToSwap(){
		Debug.Log ("AcceptRequestToSwap");
		// Swapping is accepted only for a remote user currently in the Slave state.
		if (_user == null || _user.IsLocal == true || _user.CameraShare_State != NetworkUser.CameraShareState.Slave) {
			return;
		}
		Singleton<NetworkControl>.Instance.Client.OpCameraShare_SwapSlave (_user);
	}

    private void JoinToSession(){

        if(_user == null)
            return;

        Debug.Log("JoinToSession");

        // If the user is a Master, the user is the target. Otherwise the user's CameraShare_Master
        // is the target. That target must still be a remote Master for the join to go ahead.
        NetworkUser master = _user.CameraShare_State != NetworkUser.CameraShareState.Master ? _user.CameraShare_Master : _user;

        if(master == null)
            return;

        if (master.IsLocal == true || master.CameraShare_State != NetworkUser.CameraShareState.Master)
		    return;

		Action<bool> loadPhotoScene = delegate(bool isLoaded) {
			if (isLoaded) {
                // If the local user is already a slave in some session, switching to another
                // master needs confirmation, and a cancelled dialog sends nothing.
                if (Singleton<NetworkControl>.Instance.Client.LocalUser.CameraShare_State == NetworkUser.CameraShareState.Slave) {
                    Singleton<MessageBoxWindow>.Instance.ShowConfirmation (UserText.CollaborationSwitchToAnotherSession, (ok) => {
                        if (ok)
                            Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster (master);
                    });
                } else {
				    Singleton<NetworkControl>.Instance.Client.OpCameraShare_JoinToMaster(master);
                }
			}
		};
			
		SceneScreen.LoadTheSceneIfNotLoaded(loadPhotoScene);
	}

	private void UpdateUI(NetworkUser user, StateEnum state){
		
        // A call made while a lookup is still running does nothing, including the action-element
        // update below.
        if(getUserInfoCoroutine != null)
            return;

		UpdateActionUI (state);

		// A null user is looked up with an empty id rather than skipping the request.
		IEnumerator getUserInfoEnum = Singleton<AccountController>.Instance.GetUserInfo(user == null ? string.Empty : user.UserId, info => {
			RefreshUI(info);
            getUserInfoCoroutine = null;
		});

		getUserInfoCoroutine = StartCoroutine(getUserInfoEnum);
	}

	private void UpdateActionUI(StateEnum state){
		
        // The enum value doubles as the list index, e.g. Free maps to element 0 and
        // HaveSentRequestToSwap maps to element 2.
        int index = (int)state;

        var project = LoadedProject.Instance;

        bool hasVRScene = project != null && project.Prj4_IsExistViewerScene();

        foreach(Element e in actionElements){
            // When the loaded project has no viewer scene, every action element is made passive,
            // whatever the state.
            e.Passive = !hasVRScene;
        }

        // With three elements and state Empty (3), this returns and leaves each element's enabled
        // flag unchanged.
        if(actionElements.Count <= index)
            return;

        Element actionElem = actionElements[index];

        // The elements are all disabled first, so that exactly the one for this state ends up
        // enabled.
        actionElements.ForEach((e) => {
            e.setEnabled(false);
        });

        actionElem.setEnabled(true);
	}
		
	private void UpdateBackgroundStatusColor(StateEnum state){
		Color backgroundColor = backgroundDefaultColor;
		if (state == StateEnum.HaveSentRequestToSwap) {
			backgroundColor = backgroundHaveSentRequestToSwap;
		} 
		backgroundCollaborationStatusHolder.backgroundColor = backgroundColor;
		this.textLabel.Style.normal.textColor = backgroundColor;
	}
		
	private void RefreshUI(vim.UserInfo info){

		// The default avatar is shown at once, and the downloaded image replaces it only when the
		// download callback arrives.
		if (avatar != null)
		    avatar.image = defaultAvatarImage;
		
		// This overwrites only the main label. The second label keeps what
		// SetUserName(NetworkUser) put there.
		SetUserName(info);
		
		if (info != null && avatar != null) {
			ProjectHelper.RequestToDownloadImage (info.AvatarUrl, true, FilterMode.Bilinear, (image) => {
				TextureCache.RefreshGameObjectTexture (avatar, image, defaultAvatarImage);
			});
		}
	}

    private void SetUserName(NetworkUser person, string statusLine = null){
        if (person != null) {
            // With a status line, the full name goes on the first label and the status on the
            // second. Without one, the first and last names are split across the two labels.
            if(!string.IsNullOrEmpty(statusLine)) {
                this.textLabel.Value = person.FirstName + ' ' + person.LastName;
                this.secondTextLabel.Value = statusLine;
            } else {
                this.textLabel.Value = person.FirstName;
                this.secondTextLabel.Value = person.LastName;
            }
		} else {
			this.textLabel.Value = string.Empty;
            this.secondTextLabel.Value = string.Empty;
		}
	}

	private void SetUserName(vim.UserInfo info){
        if(info == null)
            return;
        
		if (hasStatusLine) {
			this.textLabel.Value = info.FirstName + ' ' + info.LastName;
		} else {
			this.textLabel.Value = info.FirstName;
		} 
	}
    
    private void OnDestroy() {
        // Releases the avatar's entry in TextureCache when the row is destroyed.
        TextureCache.UnuseTexture(avatar);
    }
}
